/*
 * Persists a command as its runtime type's full name plus JSON, and rebuilds it later by finding
 * that type in the given assemblies. ProcessCommandSuccess and ProcessCommandFailure both stamp
 * ProcessedDate, so a row counts as processed whether its handler succeeded or failed, and only a
 * failure keeps the exception message.
 */
using System.Reflection;
using System.Text.Json;

namespace IxneLio.Core.CQRS.Domain;

/// <summary>
/// A command stored as its type's full name and JSON, to be run later.
/// </summary>
public class InternalCommand
{
    private InternalCommand()
    {
    }

    public InternalCommand(object command)
    {
        Type = command.GetType().FullName!;
        // Serializing by runtime type writes the concrete record's properties, which GetCommand
        // reads back with the type found from Type.
        Data = JsonSerializer.Serialize(command, command.GetType());
    }

    public int Id { get; private set; }
    public string Type { get; private set; } = null!;
    public string Data { get; private set; } = null!;
    public DateTime? ProcessedDate { get; private set; }
    public string? Error { get; private set; }

    public object GetCommand(IEnumerable<Assembly> assemblies)
    {
        // The first assembly that knows the name wins. For example, the tests store the string
        // "text" as System.String; that type is in none of the registered assemblies, so the error
        // "Type System.String not found." results.
        var type = assemblies.Select(a => a.GetType(Type)).FirstOrDefault(t => t is not null)
            ?? throw new InvalidOperationException($"Type {Type} not found.");
        return JsonSerializer.Deserialize(Data, type)!;
    }

    public void ProcessCommandSuccess() => ProcessedDate = DateTime.UtcNow;

    public void ProcessCommandFailure(Exception exception)
    {
        ProcessedDate = DateTime.UtcNow;
        Error = exception.Message;
    }
}
