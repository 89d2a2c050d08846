/*
 * Maps exceptions to a flattened message, an exit code and an address status string, treating
 * ClientException apart from all others.
 */
using System;
using System.Collections.Generic;
using DraraRel.WindowsAgent.Exceptions;
using DraraRel.WindowsAgent.Windows;

namespace DraraRel.WindowsAgent.Extensions
{
    public static class ExceptionExtension
    {
        // Extension method to flat exceptions into message format
        public static string ToMessage(this Exception @this)
        {
            var list = new List<string>();
            // Walks InnerException links: an outer "A" wrapping "B" gives "A | InnerException: B";
            // a null exception gives an empty string.
            while (@this != null)
            {
                list.Add(@this.Message);
                @this = @this.InnerException;
            }

            return string.Join(" | InnerException: ", list);
        }

        public static int ToExitCode(this Exception @this)
        {
            // The type test also matches subclasses of ClientException.
            if (@this is ClientException)
            {
                return (int)ExitErrorCode.ERROR_BADKEY;
            }

            return (int)ExitErrorCode.ERROR_UNEXP_NET_ERR;
        }

        public static string ToAddressStatus(this Exception @this)
        {
            if (@this is ClientException)
            {
                // ClientException gives "-1"; any other exception, including null, gives "-2".
                return "-1";
            }

            return "-2";
        }

    }
}
