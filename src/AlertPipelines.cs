/*
 * Builds an async pipeline stage that always returns its TLS 1.3 result unchanged, paired with
 * Unit, and handles errors as a side effect. An error that passes the unexpected-failure and
 * Propagate checks is logged. Unless it is a timeout, an alert is built from it, serialized with a
 * pooled writer and written to the main channel without awaiting, then the alert handler runs with
 * the stage's context. Exceptions along the way also reach the handler, and failed sends reach it
 * later from the write's continuation.
 */
using System;
using System.Threading.Tasks;
using Rebex;
using Rebex.Utils.Functional;

internal static class AlertPipelines {
  public static Func<Tls13Result<T>, Unit, IContext, Task<OutputBatch<Unit, Tls13Result<T>>>> CreateAlertPipeline<T>(IChannel2 mainChannel, Func<Tls13Error, IContext, Task> alertHandler, IAlertSerializer alertSerializer, IScopedLogger log) {
    if(mainChannel == null) throw new ArgumentNullException(nameof(mainChannel));
    if(alertSerializer == null) throw new ArgumentNullException(nameof(alertSerializer));
    if(log == null) throw new ArgumentNullException(nameof(log));
    var handler = FuncUtils.lco<Tls13Error, IContext>(alertHandler ?? ((e, t) => CompletedTasks.ebw));
    return async (input, unit, context) => {
      var result = input;
      var error = default(Tls13Error);
      try {
        if(result.HasValue) return DeferredExtensions.CreatePair<Tls13Result<T>, Unit>(Unit.fir, input);
        error = result.Error;
        // Expected errors, and errors not marked to propagate, pass through with no log, alert or
        // handler call.
        if(!TaskExceptionExtensions.IsUnexpectedFailure(error) || !error.Propagate()) return DeferredExtensions.CreatePair<Tls13Result<T>, Unit>(Unit.fir, input);
        LogFailure(log, error);
        // Timeouts are logged but get neither an alert nor a handler call.
        if(TaskExceptionExtensions.IsTimeoutFailure(error)) return DeferredExtensions.CreatePair<Tls13Result<T>, Unit>(Unit.fir, input);
        var alert = TaskExceptionExtensions.CreateFailureAlert(error);
        // The write is not awaited, so the handler below may run before the alert is sent. A
        // failed send calls the handler a second time.
        SendAlert(SerializeAlert(alert, alertSerializer), alert, mainChannel, TaskExceptionExtensions.IsCloseNotifyFailure(error), handler);
        await handler(error, context).ConfigureAwait(false);
      } catch(Exception ex) {
        ExceptionHelper2.HandleException(ex);
        // An exception from any step above becomes the error, so the handler still runs and the
        // input is still returned.
        error = ex;
        await handler(error, context).ConfigureAwait(false);
      }
      return DeferredExtensions.CreatePair<Tls13Result<T>, Unit>(Unit.fir, input);
    };
  }

  private static void LogFailure(IScopedLogger log, Tls13Error error) {
    if(!LogWriter.nro(log, LogLevel.Error)) return;
    // Close-notify failures are never logged.
    if(TaskExceptionExtensions.IsCloseNotifyFailure(error)) return;
    if(!string.IsNullOrEmpty(error.Message)) LogWriter.nrr(log, LogLevel.Error, "TLS", "An error occurred: {0}", error.Message);
    // When an inner exception is present it is logged and the alert detail is skipped.
    if(error.InnerException.qfv) {
      LogWriter.nrr(log, LogLevel.Error, "TLS", "An error occurred: {0}", error.InnerException.jsp());
      return;
    }
    if(error.Alert.qfv) {
      LogWriter.nrr(log, LogLevel.Error, "TLS", "An error occurred: {0}.", error.Alert.jsp());
    }
  }

  private static void SendAlert(ByteSegment<byte> payload, Alert alert, IChannel2 channel, bool closeNotify, Func<Tls13Error, IContext, Task> alertHandler) {
    TaskExtensions.ContinueWithTaskResult<int, Task>(
      channel.WriteAsync(new ProtocolMessage(payload, ContentType.Alert, alert), Optional<TrafficKeyStateBase>.qfw, Optional<TrafficKeyStateBase>.qfw, closeNotify),
      async sendTask => {
        if(sendTask.IsFaulted) {
          ExceptionHelper2.HandleException(sendTask.Exception);
          // This continuation has no caller context, so NullConnection.Closed is passed instead.
          await alertHandler((Exception)sendTask.Exception, NullConnection.Closed).ConfigureAwait(false);
        }
      });
  }

  private static ByteSegment<byte> SerializeAlert(Alert alert, IAlertSerializer serializer) {
    // The pooled writer is disposed when the method exits, after hqk has been called on it.
    using var writer = BufferPool2.SharedPool.Rent();
    serializer.bee(alert, writer);
    return writer.hqk();
  }
}
