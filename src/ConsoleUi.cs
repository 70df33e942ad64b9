/*
 * Console helpers for interactive prompts and for running work next to a status column. The
 * prompts read keys or lines and echo the chosen answer in the answer color. All the Run methods
 * go through RunCore. It writes a dotted label, may animate a spinner at the status cell while the
 * work runs, and then overwrites that cell with a bracketed status. Color and cursor changes go
 * through WithColor and WriteAt, which restore the earlier state both on normal exit and when
 * Ctrl+C is pressed.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class ConsoleUi
{
    private const ConsoleColor PromptColor = ConsoleColor.White;
    private const ConsoleColor AnswerColor = ConsoleColor.Yellow;

    private static (int Left, int Top) CursorPosition
    {
        get => (Console.CursorLeft, Console.CursorTop);
        set
        {
            Console.CursorLeft = value.Left;
            Console.CursorTop = value.Top;
        }
    }

    /// <summary>
    /// Leaves ten columns to the right of the dotted label for the status text, such as "[FAILED]".
    /// </summary>
    private static int StatusWidth => Console.WindowWidth - 10;

    /// <summary>
    /// The default is shown as a capital letter, so defaultValue true gives "(Y/n)". Enter returns
    /// only when a default exists. Without one, Enter is ignored, as is every key other than Y and
    /// N, and the loop keeps waiting.
    /// </summary>
    public static bool AskConfirmation(string question, bool? defaultValue = null)
    {
        string yes = defaultValue == true ? "Y" : "y";
        string no = defaultValue == false ? "N" : "n";
        WriteColored(PromptColor, $"{question} ({yes}/{no})? ");

        while (true)
        {
            ConsoleKey key = Console.ReadKey(true).Key;
            if (key == ConsoleKey.Enter)
            {
                if (defaultValue.HasValue)
                {
                    WriteLineColored(AnswerColor, defaultValue.Value ? "Yes" : "No");
                    return defaultValue.Value;
                }
            }
            else if (key == ConsoleKey.N)
            {
                WriteLineColored(AnswerColor, "No");
                return false;
            }
            else if (key == ConsoleKey.Y)
            {
                WriteLineColored(AnswerColor, "Yes");
                return true;
            }
        }
    }

    public static string PromptSecret(string prompt)
    {
        WriteColored(PromptColor, prompt);
        Console.Write(' ');
        return ReadMasked('*');
    }

    public static string PromptWithDefault(string prompt, string defaultValue = null)
    {
        string suffix = defaultValue != null ? "(default: " + defaultValue + "): " : ": ";
        WriteColored(PromptColor, prompt + " " + suffix);
        // Saved so that a blank entry can be overwritten by the default, in the answer color, on
        // the same line.
        var inputPosition = CursorPosition;
        string input = Console.ReadLine();
        // Without a default, blank or whitespace-only input is returned exactly as typed. With a
        // default, that input is replaced.
        if (!string.IsNullOrWhiteSpace(input) || defaultValue == null)
        {
            return input;
        }

        CursorPosition = inputPosition;
        WriteLineColored(AnswerColor, defaultValue);
        return defaultValue;
    }

    public static void RunWithStatus(string text, Action action)
    {
        // Passes true for noSpinner, so no spinner runs. The status is OK unless the action
        // throws.
        RunCore(text, () =>
        {
            action();
            return 0;
        }, _ => (ConsoleColor.Green, "OK"), true);
    }

    public static void RunStep(string text, Action action)
    {
        // With a null check, RunWithCheck reports OK whenever the action returns.
        RunWithCheck<int>(text, () =>
        {
            action();
            return 0;
        }, null);
    }

    public static T RunWithCheck<T>(string text, Func<T> func, Predicate<T> check = null)
    {
        return RunCore(text, func, value => check == null || check(value)
            ? (ConsoleColor.Green, "OK")
            : (ConsoleColor.Red, "FAILED"), false);
    }

    public static T RunWithResult<T>(string text, Func<T> func, Func<T, (ConsoleColor, string)> getStatus)
    {
        return RunCore(text, func, getStatus, false);
    }

    /// <summary>
    /// Example of the layout: with a window width of 80, the label is dot-padded to 69 characters
    /// plus a space. If the cursor started at column 0, the status therefore begins at column 70.
    /// </summary>
    private static T RunCore<T>(string text, Func<T> func, Func<T, (ConsoleColor, string)> getStatus, bool noSpinner = false)
    {
        ConsoleColor savedColor = Console.ForegroundColor;
        Console.CursorVisible = false;
        Console.Write((text + " ").PadRight(StatusWidth - 1, '.') + " ");
        var spinnerCancel = new CancellationTokenSource();
        var statusPosition = CursorPosition;
        Task spinnerTask = Task.CompletedTask;
        try
        {
            if (!noSpinner)
            {
                // The async method runs synchronously up to its first await. Its first frame is
                // therefore written at the status cell before the line break below.
                spinnerTask = RunSpinnerAsync(spinnerCancel.Token, statusPosition);
            }

            T result;
            try
            {
                // Moves to the next line so that output from func appears below the label, while
                // statusPosition stays on the label line.
                Console.WriteLine();
                result = func();
            }
            finally
            {
                spinnerCancel.Cancel();
                // The spinner must stop before the status overwrites its cell. ContinueWith
                // absorbs the cancellation exception from Task.Delay, so this wait does not throw.
                spinnerTask.ContinueWith(_ => { }).Wait();
            }

            var (statusColor, statusText) = getStatus(result);
            WriteAt(statusPosition, () => WriteColored(statusColor, "[" + statusText + "]"));
            return result;
        }
        catch
        {
            Console.ForegroundColor = ConsoleColor.Red;
            WriteAt(statusPosition, () => Console.Write("[FAILED]"));
            throw;
        }
        finally
        {
            Console.ForegroundColor = savedColor;
            Console.CursorVisible = true;
        }
    }

    public static void WriteColored(this ConsoleColor color, string format, params object[] args)
    {
        WithColor(color, () => Console.Write(args == null || args.Length == 0 ? format : string.Format(format, args)));
    }

    public static void WriteLineColored(this ConsoleColor color, string format, params object[] args)
    {
        WithColor(color, () => Console.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args)));
    }

    /// <summary>
    /// Left arrow behaves like Backspace. Erasing steps back, blanks the mask character and steps
    /// back again. Keys with no character, such as function keys, are ignored.
    /// </summary>
    private static string ReadMasked(char mask)
    {
        var input = new StringBuilder();
        while (true)
        {
            ConsoleKeyInfo keyInfo = Console.ReadKey(true);
            switch (keyInfo.Key)
            {
                case ConsoleKey.Enter:
                    Console.WriteLine();
                    return input.ToString();
                case ConsoleKey.Backspace:
                case ConsoleKey.LeftArrow:
                    if (input.Length > 0)
                    {
                        input.Length--;
                        Console.CursorLeft--;
                        Console.Write(' ');
                        Console.CursorLeft--;
                    }
                    break;
                default:
                    if (keyInfo.KeyChar != 0)
                    {
                        input.Append(keyInfo.KeyChar);
                        Console.Write(mask);
                    }
                    break;
            }
        }
    }

    private static async Task RunSpinnerAsync(CancellationToken cancelToken, (int Left, int Top) position)
    {
        int frameIndex = 0;
        Console.Write("|/-\\"[0]);
        while (!cancelToken.IsCancellationRequested)
        {
            // The lock on Console.Out keeps the cursor move and the frame write together as one
            // step.
            lock (Console.Out)
            {
                WriteAt(position, () => Console.Write("|/-\\"[frameIndex]));
            }
            frameIndex = (frameIndex + 1) % "|/-\\".Length;
            // Cancellation makes Task.Delay throw, which ends the task; RunCore handles this.
            await Task.Delay(100, cancelToken).ConfigureAwait(false);
        }
    }

    public static void RunWithCancelHandler(Action cleanup, Action body)
    {
        // Cleanup can run both on Ctrl+C and in the finally block, so it must tolerate running
        // twice. The handler leaves args.Cancel unset, so Ctrl+C still ends the process after
        // restoring the state.
        ConsoleCancelEventHandler handler = (sender, args) => cleanup();
        Console.CancelKeyPress += handler;
        try
        {
            body();
        }
        finally
        {
            Console.CancelKeyPress -= handler;
            cleanup();
        }
    }

    public static void WithColor(ConsoleColor color, Action action)
    {
        ConsoleColor savedColor = Console.ForegroundColor;
        RunWithCancelHandler(() => Console.ForegroundColor = savedColor, () =>
        {
            Console.ForegroundColor = color;
            action();
        });
    }

    private static void WriteAt((int Left, int Top) position, Action write)
    {
        var savedPosition = CursorPosition;
        // Returns the cursor to where it was, so later output continues from there rather than
        // from the written spot.
        RunWithCancelHandler(() => CursorPosition = savedPosition, () =>
        {
            CursorPosition = position;
            write();
        });
    }
}
