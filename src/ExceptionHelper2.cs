/*
 * Throws the TLS 1.3 disposed and invalid-object exceptions, naming the offending type's full name
 * in the message; HandleException passes a null message on to HandleExceptionWithMessage.
 */
using System;

internal class ExceptionHelper2
{
    public static void ThrowDisposed(Type type)
    {
        // Null is passed as the object name, so only the formatted message identifies the type.
        throw new ObjectDisposedException(
            null,
            StringFormatter.Format("TLS 1.3: Cannot access a disposed instance ({0}).", type.FullName));
    }

    public static void ThrowInvalidObject<T>()
    {
        throw new InvalidOperationException(
            StringFormatter.Format("TLS 1.3: Object is not valid ({0}).", typeof(T).FullName));
    }

    public static void HandleException(Exception exception) => HandleExceptionWithMessage(null, exception);

    public static void HandleExceptionWithMessage(string message, Exception exception)
    {
    }
}
