/*
 * Defines a parameterless, void callback signature for refreshing a holdings review.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public delegate void HoldingsReviewRefresh();
}
