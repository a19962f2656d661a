using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace WCFBidirectionalConnection.Interfaces
{
    /// <summary>
    /// Holds result of execution and <see cref="OperationIssue"/> for returning result and messages to execution questions if needed.
    /// </summary>
    [Serializable]
    public class OperationResult
    {
        /// <summary>
        /// Gets the result of the execution. True if execution is successful.
        /// </summary>
        public bool Result { get; private set; }

        /// <summary>
        /// Gets the list of operation issues. 
        /// </summary>
        public List<OperationIssue> Issues { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationResult"/> class.
        /// </summary>
        /// <param name="result">if set to <c>true</c> execution was successful.</param>
        /// <param name="issue">A description of what happened is needed..</param>
        public OperationResult(bool result, OperationIssue issue = null)
        {
            // Issues is never null, even when no issue is passed in, so callers can enumerate it
            // without a null check.
            Issues = new List<OperationIssue>();
            Result = result;
            // A null issue is skipped, so a successful result can have an empty issue list.
            if (issue != null)
                Issues.Add(issue);
        }
    }
}
