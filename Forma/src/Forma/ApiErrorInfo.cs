/*
 * Turns an exception into a status code and message pair, reading StatusCode from each service's
 * own ApiException type.
 */
using System;

namespace Forma
{
    public readonly struct ApiErrorInfo
    {
        public int StatusCode { get; }
        public string Message { get; }
        /// <summary>
        /// The constructor is private, so instances come only from From.
        /// </summary>
        ApiErrorInfo(int statusCode, string message) => (StatusCode, Message) = (statusCode, message);
        /// <summary>
        /// An AggregateException is flattened and its first inner exception is matched again. A
        /// failed Task that wraps a service ApiException therefore still yields that exception's
        /// status code. Any other exception gets StatusCode -1 and keeps its own message.
        /// </summary>
        public static ApiErrorInfo From(Exception ex) => ex switch
        {
            AggregateException e                    => From(e.Flatten().InnerException),
            Forma.Integrate.ApiException            e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.Proposal.ApiException             e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.Elements.ApiException             e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.Geometry.ApiException             e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.Library.ApiException              e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.Site.ApiException                 e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.SunAnalysis.ApiException          e => new ApiErrorInfo(e.StatusCode, e.Message),
            Forma.Terrain.ApiException              e => new ApiErrorInfo(e.StatusCode, e.Message),
            _                                         => new ApiErrorInfo(-1, ex.Message)
        };
    }
}
