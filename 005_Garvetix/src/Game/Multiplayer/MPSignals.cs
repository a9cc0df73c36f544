namespace Garvetix.Game.Multiplayer
{
    /// <summary>
    /// Named steps of the jump sequence, sent as multiplayer signals.
    /// </summary>
    internal enum MPSignals
    {
        JumpingReadyToJump,
        JumpingRemoveShips,
        JumpingFreezeSim,
        JumpingSwitchSim,
        JumpingClearDestination
    }

    /// <summary>
    /// Tells a displayed value apart from a confirmed one.
    /// </summary>
    internal enum MPValueType
    {
        Displayed,
        Confirmed,
        /// <summary>The locally predicted value, which is the displayed one.</summary>
        Predicted = Displayed,
    }
}
