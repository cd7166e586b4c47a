/*
 * Outcome of a photo load, either success with a possibly null stream or failure with its
 * exception; the private constructor leaves the two factories as the only way to build one.
 */
using System;
using System.IO;

namespace QuabeRia.Apps.Common.Services.NativeSync.Photo
{
    public class Result
    {
        public bool IsSuccess { get; }
        public Stream Stream { get; }
        public Exception Exception { get; }

        Result(bool isSuccess, Stream stream, Exception exception)
        {
            IsSuccess = isSuccess;
            Stream = stream;
            Exception = exception;
        }

        public static Result Success(Stream stream) => new Result(true, stream, null);
        public static Result Failed(Exception exception) => new Result(false, null, exception);
    }
}
