/*
 * Wraps a Func<Task> as a normal-priority schedulable action. RunAsync awaits the work and
 * completes Progress with -1 on success, or with the exception on failure, without rethrowing. The
 * implicit conversion lets a lambda be used wherever a TaskRunner is expected.
 */
#region

using System;
using System.Threading.Tasks;

#endregion

internal class TaskRunner : ActionBase, HandshakeMessage4
{
	public TaskRunner(Func<Task> func, CompletionSource<int> progress)
	{
		if (func == null)
			throw new ArgumentNullException(nameof(func));

		WorkItem = func;
		Progress = progress;
	}

	public TaskRunner(Func<Task> func) : this(func, new CompletionSource<int>())
	{
	}

	private Func<Task> WorkItem { get; set; } // a unit of work to apply

	public SchedulerPriority Priority => SchedulerPriority.Normal;

	public CompletionSource<int> Progress { get; private set; }

	public async Task RunAsync()
	{
		try
		{
			await WorkItem().ConfigureAwait(false);
			Progress.SetResult(-1);
		}
		catch (Exception exception)
		{
			Progress.SetException(exception);
		}
	}

	public void OnCompleted()
	{
	}

	public IContext GetContext() => NullConnection.Empty;

	/// <summary>
	/// Virtual so subclasses can change how they hand themselves to a channel.
	/// </summary>
	public virtual Task Accept(IChannel2 channel) => channel.SendAsync(this);

	public static implicit operator TaskRunner(Func<Task> func)
	{
		if (func == null)
			throw new ArgumentNullException(nameof(func));

		return new TaskRunner(func);
	}
}
