/*
 * A ReloadableString whose text comes from a caller-supplied delegate, invoked again on each
 * reload.
 */
#nullable enable
using System;

namespace Garvetix.Localization
{
  class ReloadableFuncString : ReloadableString
  {
    private readonly Func<string> _getText;

    public ReloadableFuncString( Func<string> getText )
    {
      if (getText == null) throw new ArgumentNullException( nameof( getText ) );
      _getText = getText;
    }

    protected override string GetText() => _getText();
  }
}
