/*
 * Converts DXGI display mode descriptions into engine ScreenMode values with a whole-number
 * refresh rate.
 */
namespace Halfling.Windows.D3D11
{
    internal static class Extensions
    {
        public static int GetRefreshRate(this SharpDX.DXGI.ModeDescription modeDesc)
        {
            // 59940/1000 gives 59.94, which rounds to 60.
            return (int)Mathx.Round((float)modeDesc.RefreshRate.Numerator / (float)modeDesc.RefreshRate.Denominator);
        }

        public static ScreenMode ToScreenMode(this SharpDX.DXGI.ModeDescription modeDesc)
        {
            return new ScreenMode(modeDesc.Width, modeDesc.Height, modeDesc.GetRefreshRate());
        }
    }
}
