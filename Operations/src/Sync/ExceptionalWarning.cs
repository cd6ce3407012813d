/*
 * A FluentResults reason that carries a message and an exception but is not an error, so adding it
 * to a Result records a warning without making the Result failed. ToString lists the type, the
 * message, the metadata entries and the exception's full text.
 */
#nullable enable

using System;
using System.Collections.Generic;
using FluentResults;

namespace Operations.Sync
{
    public class ExceptionalWarning(string message, Exception exception) : IReason
    {
        public Dictionary<string, object> Metadata { get; } = new();

        public string Message { get; } = message;
        public Exception Exception { get; } = exception;

        public override string ToString() => new ReasonStringBuilder()
            .WithReasonType(GetType())
            .WithInfo(nameof(Message), Message)
            .WithInfo(nameof(Metadata), string.Join("; ", Metadata))
            .WithInfo(nameof(Exception), Exception.ToString())
            .Build();
    }
}
