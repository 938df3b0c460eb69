using System;

namespace Welrelor.Indoor.Game.Api
{
    /// <summary>
    /// Status is the HTTP code, or 0 when no answer arrived at all. Code may be null when the body
    /// carried none.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public long Status { get; }
        /// <summary>The stable machine-readable code the server answers with when it
        /// has one. The UI matches on this, not on the English the human reads.</summary>
        public string Code { get; }
        /// <summary>How many seconds the server asked us to wait (its Retry-After
        /// header), or zero when it said nothing.</summary>
        public float RetryAfterSeconds { get; }

        /// <summary>
        /// Message becomes the exception text the UI shows, so it should be readable English rather
        /// than a code.
        /// </summary>
        public ApiException(long status, string code, string message, float retryAfterSeconds = 0f)
            : base(message)
        {
            Status = status;
            Code = code;
            RetryAfterSeconds = retryAfterSeconds;
        }
    }
}
