/*
 * Exception types for request handling. HttpException and its subclasses carry an HTTP status code
 * and reason text. ConnectionClosedException, DisposeConnectionException and
 * IllegalRequestException derive from Exception directly and carry no status.
 */
using System;

namespace bralatra.http.exceptions
{
    public class BadRequestException : HttpException
    {
        public BadRequestException() : base(400,"Bad Request") { }
    }


    /// <summary>
    /// Connection.ReadRequest catches this and returns a null request without logging.
    /// </summary>
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException(string message) : base(message) { }

        public ConnectionClosedException() : base() { }
    }


    public class DisposeConnectionException : Exception
    {
        public DisposeConnectionException() : base() { }
    }


    public class HttpException : Exception
    {
        /// <summary>
        /// Constructors without a status code leave 500 (internal server error).
        /// </summary>
        public int StatusCode { get; } = 500;

        public HttpException(string message) : base(message) { }

        public HttpException(string message, Exception innerException) : base(message, innerException) { }

        public HttpException(int statusCode, string message) : base(message) => StatusCode = statusCode;

        public HttpException(int statusCode, string message, Exception innerException) : base(message, innerException) => StatusCode = statusCode;

    }


    public class IllegalRequestException : Exception
    {
        /// <summary>
        /// The offending request line becomes the exception message.
        /// </summary>
        public IllegalRequestException(string requestLine) : base (requestLine) { }
    }

    public class MethodNotAllowedException : HttpException
    {
        public MethodNotAllowedException() : base(405, "Method not allowed") { }
    }

    public class ResourceNotFoundException : HttpException
    {
        /// <summary>
        /// For example, resourcePath "/api" and nextResource "users" give the message: Could not
        /// find resource "users" within "/api".
        /// </summary>
        public ResourceNotFoundException(string resourcePath, string nextResource) : 
            base (404, $"Could not find resource \"{nextResource}\" within \"{resourcePath}\"") { }
    }

    public class UnsupportedMediaTypeException : HttpException
    {
        public UnsupportedMediaTypeException() : base(415, "Unsupported Media Type") { }
    }
}
