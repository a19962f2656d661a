using System;
using System.ServiceModel;

namespace WCFBidirectionalConnection.Interfaces
{
    /// <summary>
    /// Holds operation messages encapsulates other <see cref="OperationIssue"/> in <see cref="InnerIssue"/>.
    /// </summary>
    [Serializable]
    public class OperationIssue
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the inner issue. 
        /// </summary>
        public OperationIssue InnerIssue { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationIssue"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerIssue">The inner issue.</param>
        public OperationIssue(string message = "", OperationIssue innerIssue = null)
        {
            // The inner issue can be null, which ends the chain. The message defaults to empty
            // rather than null only when the argument is omitted.
            Message = message;
            InnerIssue = innerIssue;
        }
    }
}
