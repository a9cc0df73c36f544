/*
 * Holds one editor tile brush's data and lazily builds its tooltip from the bold name, the
 * optional tip and the first bound hotkey, rebuilding it whenever control bindings change.
 */
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Windows;

namespace Garvetix.Game;

[ReflectiveSerialization(Explicit = true)]
internal class BrushRules
{
	private ReloadableFuncString _toolTipText;

	[Serialize]
	public string ID;

	[Serialize(Alias = "")]
	public TileBrush Brush;

	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public KeyString IconNameKey;

	[Serialize(Optional = true)]
	public KeyString TipKey;

	[Serialize]
	public ISprite Icon;

	[Serialize(Optional = true)]
	public ViKey[] DefaultEditorHotkey;

	public ITextProvider GetTooltipText()
	{
		// Only the first call creates the text and subscribes to binding changes, so the handler
		// is added once per instance.
		if (_toolTipText == null)
		{
			_toolTipText = new ReloadableFuncString(delegate
			{
				using (TempStringBuilder.Alloc(out var sb))
				{
					// The name is XML-escaped because it sits inside markup tags, while the tip
					// text is appended as is.
					sb.Append("<b>" + StringTools.EscapeForXml(NameKey.Text) + "</b>");
					if (!string.IsNullOrEmpty(TipKey?.Text))
					{
						sb.Append("\n\n" + TipKey.Text);
					}
					CustomInput brushHotkey = Inputs.GetBrushHotkey(this);
					// Prefers the primary binding and falls back to the secondary one; with
					// neither bound, no hotkey line is added.
					CustomInputInfo customInputInfo = brushHotkey.Primary ?? brushHotkey.Secondary;
					if (customInputInfo != null)
					{
						sb.Append("\n\n" + Strings.FormatText("BuildBox/BrushHotkeyFmt", customInputInfo));
					}
					return sb.ToString();
				}
			});
			Garvetix.Gui.SettingsConfig.ControlBindingsTab.ControlBindingsChanged += delegate
			{
				_toolTipText.Reload();
			};
		}
		return _toolTipText;
	}
}
