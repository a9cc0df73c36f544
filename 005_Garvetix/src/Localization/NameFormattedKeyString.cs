/*
 * Supplies GUI text by formatting a localization key with named arguments. The text is formatted
 * again whenever a language is loaded, and TextChanged is raised with the old and new text only
 * when the result differs. Portable hashing is refused by always throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;

namespace Garvetix.Localization;

internal class NameFormattedKeyString : ITextProvider, IPortableHashable {
    public event EventHandler<ValueChangedEventArgs<string>> TextChanged;

    public string Key { get; set; }
    public IDictionary<string, object> Args { get; }
    public string Text { get; private set; }

    public NameFormattedKeyString(string key, IDictionary<string, object> args) {
        if (key == null) 
            throw new ArgumentNullException(nameof(key));

        Key = key;
        // Args is a copy, so later changes to the caller's dictionary do not reach later
        // re-formatting. A null args throws here, before any formatting happens.
        Args = new Dictionary<string, object>(args);
        Text = Strings.NamedFormatText(Key, args);

        WeakEventHandler.SubscribeStatic<EventArgs>(typeof(Strings), nameof(Strings.LanguageLoaded), OnLanguageLoaded, false);
    }

    public override string ToString() => Text;

    int IPortableHashable.GetPortableHash(PortableHasher hasher, MemberInfo member) {
        throw new NotSupportedException($"Cannot portable hash {nameof(NameFormattedKeyString)} objects.");
    }

    private void OnLanguageLoaded(object sender, EventArgs e) {
        var oldText = Text;
        Text = Strings.NamedFormatText(Key, Args);
        if (oldText != Text)
            TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(oldText, Text));
    }
}
