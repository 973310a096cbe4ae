/*
 * Named list of commands that can nest inside flow commands and other Tasks; BlendRule.IsWait
 * searches its Commands recursively, so a Hold inside a Task still ends a motion sequence.
 */
using System;
using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands;
public class Task : IGeneric, ICommand
{
    public List<ICommand> Commands = [];
    public string Name = string.Empty;
    public MetaData Data { get; set; } = new();
    public Task(List<ICommand> commands, string name)
    {
        Commands = commands;
        Name = name;
    }
    public Task() { }
    public TaskType TaskType { get; set; }
    public CommandType Type => CommandType.Task;
    public CommandCategory Category => CommandCategory.Task;
    public string ToString => "Task " + Name;
}
