/*
 * Declares the single-method contract for detecting a board and returning its identifier.
 */
namespace Intel.GALDETRO.Actions.Scan
{
    internal interface IBoardDetection
    {
        string DetectBoard(params object[] args);
    }
}
