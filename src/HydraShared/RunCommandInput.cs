/*
 * Describes a command to run, made of its id, optional script lines and named parameters, built
 * through primary constructors.
 */
using System.Collections.Generic;

namespace HydraShared;

public class RunCommandInput(
    string commandId,
    IList<string> script = null,
    IList<RunCommandInputParameter> parameters = null)
{
    /// <summary>
    /// Parameterless form leaves every property null.
    /// </summary>
    public RunCommandInput() : this(null)
    {
    }

    public string CommandId { get; set; } = commandId;
    public IList<string> Script { get; set; } = script;
    public IList<RunCommandInputParameter> Parameters { get; set; } = parameters;
}

public class RunCommandInputParameter(string name, string value)
{
    /// <summary>
    /// Parameterless form leaves the name and value null.
    /// </summary>
    public RunCommandInputParameter() : this(null, null)
    {
    }

    public string Name { get; set; } = name;
    public string Value { get; set; } = value;
}
