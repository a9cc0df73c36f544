/*
 * Declares the fixed hierarchy of input contexts rooted at GLOBAL. Each parent appears above its
 * children because static fields initialize in textual order, and a later field would still be
 * null when passed. RTS_CONTROL conflicts with SHIP_CONTROL, COMMAND, GAME and GLOBAL, but not
 * with its sibling DIRECT_CONTROL; DIALOG and GAME, both children of GLOBAL, do not conflict.
 * TOOLBOX has SELECTION_STATE as a second parent, so it and everything below it conflict with
 * SELECTION_STATE.
 */
#nullable enable
namespace Garvetix.Input;

static class InputContexts {
	public static readonly InputContext GLOBAL = new InputContext();
	public static readonly InputContext DIALOG = new InputContext(GLOBAL);
	public static readonly InputContext CHAT = new InputContext(GLOBAL);
	public static readonly InputContext GAME = new InputContext(GLOBAL);
	public static readonly InputContext SELECTION_STATE = new InputContext(GAME);
	public static readonly InputContext COMMAND = new InputContext(GAME);
	public static readonly InputContext SHIP_CONTROL = new InputContext(COMMAND);
	public static readonly InputContext RTS_CONTROL = new InputContext(SHIP_CONTROL);
	public static readonly InputContext DIRECT_CONTROL = new InputContext(SHIP_CONTROL);
	public static readonly InputContext PARTS_CONTROL = new InputContext(COMMAND);
	public static readonly InputContext ATTACK_COMMAND = new InputContext(SHIP_CONTROL);
	public static readonly InputContext FOLLOW_COMMAND = new InputContext(SHIP_CONTROL);
	public static readonly InputContext TOOLBOX = new InputContext(GAME, SELECTION_STATE);
	public static readonly InputContext DESIGN = new InputContext(TOOLBOX);
	public static readonly InputContext SELECT_TOOL = new InputContext(DESIGN);
	public static readonly InputContext PART_TOOL = new InputContext(DESIGN);
	public static readonly InputContext DOOR_TOOL = new InputContext(DESIGN);
	public static readonly InputContext REPAIR = new InputContext(TOOLBOX);
	public static readonly InputContext CREW = new InputContext(TOOLBOX);
	public static readonly InputContext RESOURCES = new InputContext(TOOLBOX);
	public static readonly InputContext PLACE_SHIP = new InputContext(GAME);
}
