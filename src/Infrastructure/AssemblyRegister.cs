using System.Reflection;

namespace IxneLio.Core.CQRS.Infrastructure;

/// <summary>
/// Where stored commands' types are looked up.
/// </summary>
public record AssemblyRegister(Assembly[] Assemblies);
