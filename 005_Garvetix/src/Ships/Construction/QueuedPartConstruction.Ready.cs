namespace Garvetix.Ships.Construction
{
    internal partial class QueuedPartConstruction
    {
        // Ready while the ship's construction manager is active and nothing queued to come off the
        // part's cells is still there; the site is built only once it is cleared.
        private bool GetIsReady()
        {
            var manager = this.Ship.ConstructionManager;
            if (!manager.IsActive)
            {
                return false;
            }

            foreach (var cell in this.Part.PhysicalRect)
            {
                if (manager.IsDeconstructionQueued(cell))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
