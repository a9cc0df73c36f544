/*
 * Exception whose message is localized text looked up when it is constructed.
 */
using System;
using Garvetix.Localization;

namespace Garvetix.Ships;

public class IncompatibleSavedShipVersionException : Exception
{
	public IncompatibleSavedShipVersionException()
		: base(Strings.GetText("Misc/SavedShipIncompatible"))
	{
	}
}
