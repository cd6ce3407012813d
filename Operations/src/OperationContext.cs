using System;

namespace Operations
{
    /// <summary>
    /// Sent with an operation's analytics events and exceptions.
    /// </summary>
    public sealed record OperationContext(Guid OperationId, string OperationName);
}
