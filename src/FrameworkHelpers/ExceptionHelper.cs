using System;
using System.Reflection;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Searches exception stack for an exception of desired type
        /// </summary>
        /// <typeparam name="T">A type of exception to search for</typeparam>
        /// <param name="ex">Exception to start search with</param>
        /// <returns>An exception of desired type or null</returns>
        public static T GetException<T>(this Exception ex) where T : Exception
        {
            if (ex == null)
            {
                return null;
            }

            if (ex is T)
            {
                return (T) ex;
            }

            // Walks the InnerException chain and returns null when it runs out without a match.
            return ex.InnerException.GetException<T>();
        }

        /// <summary>
        /// Invokes Exception's non-public PrepForRemoting by reflection so that a rethrow keeps the
        /// existing stack trace. If the method is not present, prepForRemoting is null and this
        /// call throws.
        /// </summary>
        public static Exception PrepareForRethrow(this Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            prepForRemoting.Invoke(exception, new object[] { });

            return exception;
        }

        private static readonly MethodInfo prepForRemoting = typeof (Exception).GetMethod("PrepForRemoting", BindingFlags.NonPublic | BindingFlags.Instance);
    }
}
