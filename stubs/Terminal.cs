/*
 * Stand-in for the game's console: commands registered by name and run from a typed line, whose
 * output is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static readonly Terminal instance = new Terminal();

    public void AddString(string text) => Console.WriteLine("[Console] " + text);

    /// <summary>Runs the command the line names; false when there is none.</summary>
    public bool TryRunCommand(string line)
    {
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !commands.TryGetValue(args[0], out ConsoleCommand command)) return false;
        command.Action(new ConsoleEventArgs { Args = args, Context = this });
        return true;
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        internal readonly Action<ConsoleEventArgs> Action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Action = action;
            commands[command] = this;
        }
    }
}
