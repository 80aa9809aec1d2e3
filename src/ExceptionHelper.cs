/*
 * Walks an exception and its chain of inner exceptions, returning the first that is a T or a
 * subclass of T, or null if none is.
 */
using System;

namespace Rendario
{
    public static class ExceptionHelper
    {
        public static T FindException<T>(Exception exception) where T : Exception
        {
            while (exception != null)
            {
                if (exception is T)
                {
                    return exception as T;
                }

                exception = exception.InnerException;
            }

            return null;
        }
    }
}
