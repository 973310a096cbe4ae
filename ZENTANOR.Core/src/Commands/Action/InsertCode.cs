/*
 * Carries raw lines of code for the program, with IsComment marking them as comments; ToString
 * reports only how many lines there are.
 */
using System.Collections.Generic;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Action;

public class InsertCode : ICommand
{
    public List<string> Code { get; set; }
    public bool IsComment { get; set; }
    public InsertCode(List<string> code, bool isComment = false)
    {
        // Stores the caller's list itself, so later edits to that list show up in this command.
        Code = code;
        IsComment = isComment;
    }
    public InsertCode()
    {
    }
    public CommandType Type => CommandType.InsertCode;
    public CommandCategory Category => CommandCategory.Action;
    public string ToString => "Insert " + Code.Count.ToString() + " lines of code";
}
