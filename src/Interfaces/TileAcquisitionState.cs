/*
 * The states a tile acquisition engine reports: idle, acquiring tiles, or held paused.
 */
namespace RENDARIO.Applications.Tiling.Interfaces
{
    public enum TileAcquisitionState
    {
        ReadyForNextProcess,
        Scanning,
        Paused
    }
}
