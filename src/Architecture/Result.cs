/*
 * Outcome types that operations hand back: Failure is false for every OKResult and true for every
 * ErrorResult, and each ErrorResult starts with exactly one Error made from its constructor's
 * message. The ErrorResult subclasses other than OperationFailedErrorResult add nothing but their
 * type, so a caller can test which kind of failure it got.
 */
using System.Collections.Generic;

namespace Architecture.Result
{
    /// <summary>
    /// Outcome of an operation: an OKResult, which may carry data, or an ErrorResult with the
    /// errors that explain it.
    /// </summary>
    public abstract class Result
    {
        public abstract bool Failure { get; }
    }

    public class OKResult : Result
    {
        public override bool Failure => false;
    }

    public class OKResult<T> : OKResult
    {
        public readonly T Data;

        public OKResult(T data)
        {
            Data = data;
        }
    }

    public class ErrorResult : Result
    {
        /// <summary>
        /// The reference is readonly, but the list itself can grow; OperationFailedErrorResult
        /// appends to it.
        /// </summary>
        public readonly List<Error> Errors;

        public ErrorResult(string message)
        {
            Errors = new List<Error> { new Error(message) };
        }

        public override bool Failure => true;
    }

    public class FileOperationErrorResult : ErrorResult
    {
        public FileOperationErrorResult(string message) : base(message)
        {
        }
    }

    public class CanceledErrorResult : ErrorResult
    {
        public CanceledErrorResult(string message) : base(message)
        {
        }
    }

    public class BlockedErrorResult : ErrorResult
    {
        public BlockedErrorResult(string message) : base(message)
        {
        }
    }

    public class CooldownErrorResult : ErrorResult
    {
        public CooldownErrorResult(string message) : base(message)
        {
        }
    }

    public class InDelayErrorResult : ErrorResult
    {
        public InDelayErrorResult(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The error made from the operation and message comes first, then the errors passed in.
    /// </summary>
    public class OperationFailedErrorResult : ErrorResult
    {
        public OperationFailedErrorResult(string operation, string message, IEnumerable<OperationFailedError> errors)
            : base(string.IsNullOrEmpty(operation) ? message : operation + ": " + message)
        {
            // A null errors sequence makes AddRange throw ArgumentNullException.
            Errors.AddRange(errors);
        }
    }

    public class Error
    {
        public readonly string Message;

        public Error(string message)
        {
            Message = message;
        }
    }

    public class OperationFailedError : Error
    {
        public OperationFailedError(string message) : base(message)
        {
        }
    }
}
