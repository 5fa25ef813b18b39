/*
 * Runs the stored internal commands that are not yet processed, one batch at a time. Each stored
 * item is rebuilt into a command object from the registered assemblies. Reflection then picks the
 * matching ExecuteCommandAsync overload on the executor, and the call is awaited. Each item is
 * marked as a success or a failure, so one bad item does not stop the batch. Results from typed
 * commands are collected and returned.
 */
using System.Reflection;
using IxneLio.Core.CQRS.Domain;
using IxneLio.Core.CQRS.Domain.InternalCommandSpecifications;
using IxneLio.Core.CQRS.Infrastructure;

namespace IxneLio.Core.CQRS.Application;

internal class ProcessInternalCommandsCommandHandler : ICommandHandler<ProcessInternalCommandsCommand, IEnumerable<object>>
{
    private readonly IExecutor _executor;
    private readonly IInternalCommandRepository _internalCommandRepository;
    private readonly AssemblyRegister _assemblyRegister;
    /// <summary>
    /// The gate is static, so all handler instances share it, and its count of one lets only one
    /// batch run at a time.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    public ProcessInternalCommandsCommandHandler(IExecutor executor, IInternalCommandRepository repository, AssemblyRegister register)
    {
        _executor = executor;
        _internalCommandRepository = repository;
        _assemblyRegister = register;
    }

    public async Task<IEnumerable<object>> Handle(ProcessInternalCommandsCommand request, CancellationToken cancellationToken)
    {
        List<object> results = [];

        // A timeout of zero means the call does not wait: a second caller gets the message below
        // at once instead of an empty list.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            return ["Processing already in progress."];
        }

        try {
            var commands = await _internalCommandRepository.ListAsync(new GetUnprocessedCommands());

            foreach (var item in commands)
            {
                object? command = null;
                MethodInfo? executorMethod = null;
                try
                {
                    // Errors from rebuilding the command or resolving the overload mark the item
                    // as failed and skip it.
                    command = item.GetCommand(_assemblyRegister.Assemblies);
                    executorMethod = ResolveExecutorMethod(_executor, command);
                }
                catch (Exception ex)
                {
                    item.ProcessCommandFailure(ex);
                    continue;
                }

                if (executorMethod is not null)
                {
                    try
                    {
                        // Invoking through dynamic lets one await handle both a Task and a
                        // Task<TResult> return.
                        dynamic task = executorMethod.Invoke(_executor, [command, cancellationToken]);

                        // generic path: await the Task or Task<TResult>
                        await task;

                        // if it was a Task<TResult>, try to read its Result (if any)
                        Type taskType = executorMethod.ReturnType;
                        // Declared type: a task that completes at once is Task<TResult> itself.
                        if (taskType.IsGenericType && taskType.GetGenericTypeDefinition() == typeof(Task<>))
                        {
                            // The task has already been awaited, so reading Result here does not
                            // block.
                            var resultProp = taskType.GetProperty("Result");
                            if (resultProp != null)
                            {
                                var resultValue = resultProp.GetValue(task);

                                // A null result passes this check and is still added, because null
                                // != true is true.
                                if (resultValue?.GetType().FullName?.Contains("VoidTaskResult") != true)
                                {
                                    results.Add(resultValue);
                                }
                            }
                        }
                        item.ProcessCommandSuccess();
                        continue;
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        item.ProcessCommandFailure(ex);
                        continue;
                    }
                }

                // This line is reached only when the non-generic lookup returned null; by then the
                // command was built without error.
                item.ProcessCommandFailure(new InvalidOperationException($"No handler found for {command!.GetType().Name}"));
            }
        }
        finally
        {
            _gate.Release();
        }

        return results;
    }

    private static MethodInfo? ResolveExecutorMethod(IExecutor executor, object command)
    {
        // The type argument of the first closed ICommand<> interface becomes the generic argument
        // of ExecuteCommandAsync.
        var commandInterface = command.GetType().GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICommand<>));

        if (commandInterface != null)
        {
            var tResult = commandInterface.GenericTypeArguments[0];
            
            // First throws when no overload matches, and the caller's try turns that into an item
            // failure.
            return typeof(IExecutor)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .First(m => m.Name == nameof(IExecutor.ExecuteCommandAsync) && m.IsGenericMethodDefinition && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsGenericType && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(ICommand<>))
                .MakeGenericMethod(tResult);
        }

        // GetMethod returns null when this overload is missing, which leads to the "No handler
        // found" failure.
        return typeof(IExecutor).GetMethod(nameof(IExecutor.ExecuteCommandAsync), BindingFlags.Public | BindingFlags.Instance, null, [typeof(ICommand), typeof(CancellationToken)], null);
    }
}
