/*
 * Exposes an integer cost and a float fraction used for non-player refunds.
 */
namespace Garvetix.Ships
{
    public interface IRefundable
    {
        int Cost { get; }
        float FractionalNonPlayerRefund { get; }
    }
}
