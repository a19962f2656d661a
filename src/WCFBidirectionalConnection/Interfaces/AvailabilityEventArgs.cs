using System;

namespace WCFBidirectionalConnection.Interfaces
{
    /// <summary>
    /// Defines the event arguments associated with an availability event.
    /// </summary>
    public class AvailabilityEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AvailabilityEventArgs"/> class.
        /// </summary>
        /// <param name="avaiabilityState">The availability state.</param>
        public AvailabilityEventArgs(AvailabilityState avaiabilityState)
        {
            // The state is fixed at construction; the private setter keeps handlers from changing
            // it.
            State = avaiabilityState;
        }

        /// <summary>
        /// Gets the availability state.
        /// </summary>
        public AvailabilityState State { get; private set; }
    }
}
