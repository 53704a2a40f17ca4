/*
 * Exception for a failed SQLite call, carrying the numeric result code that Load checks.
 */
using System;

namespace LorveLix
{
    internal sealed class SqliteException : Exception
    {
        /// <summary>
        /// Load retries once with a rebuilt database only for codes 11, 26 and 1.
        /// </summary>
        public readonly int Code;
        public SqliteException(int code, string message) : base("sqlite " + code + ": " + message)
        {
            Code = code;
        }
    }
}
