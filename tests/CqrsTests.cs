/*
 * Integration tests that set up the library on a fresh SQLite file, store commands as
 * InternalCommand rows and run processing through IExecutor. Handlers receive the scope's executor
 * and DbContext, so Nested re-enters processing and Row writes itself into the shared context. The
 * tests check which results processing returns, the error stored on each row, that a run inside a
 * run is turned away, and that a transactional command persists only when it returns.
 */
using IxneLio.Core.CQRS.Application;
using IxneLio.Core.CQRS.Domain;
using IxneLio.Core.CQRS.Infrastructure;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxneLio.Core.CQRS.Tests;

// One class: the processing gate is static.
public class CqrsTests
{
    public record Add(int A, int B) : ICommand<int>;
    public record Wait : ICommand<int>;
    public record Nested : ICommand<IEnumerable<object>>;
    /// <summary>
    /// Row is both a command and an entity in TestDb; Id 0 leaves the key for the database to
    /// assign.
    /// </summary>
    [Transactional] public record Row(int Id, bool Throw) : ICommand;

    public class Handlers(IExecutor executor, DbContext db) : ICommandHandler<Add, int>, ICommandHandler<Wait, int>,
        ICommandHandler<Nested, IEnumerable<object>>, IRequestHandler<Row>
    {
        public Task<int> Handle(Add c, CancellationToken t) => Task.FromResult(c.A + c.B);
        public async Task<int> Handle(Wait c, CancellationToken t) { await Task.Yield(); return 14; }
        public Task<IEnumerable<object>> Handle(Nested c, CancellationToken t) => executor.ExecuteCommandAsync(new ProcessInternalCommandsCommand(), t);
        public Task Handle(Row c, CancellationToken t)
        {
            db.Add(c);
            // The throw comes after db.Add, so the row is tracked but never saved, because
            // TransactionBehavior skips SaveChangesAsync.
            return c.Throw ? throw new InvalidOperationException("Failed.") : Task.CompletedTask;
        }
    }

    public class TestDb(DbContextOptions options) : DbContext(options)
    {
        public DbSet<InternalCommand> Commands => Set<InternalCommand>();
        public DbSet<Row> Rows => Set<Row>();
    }

    private readonly ServiceProvider _services;

    public CqrsTests()
    {
        // xUnit creates a new class instance per test, so each test gets its own database file.
        var file = $"{Guid.NewGuid()}.db";
        _services = new ServiceCollection().AddDbContext<TestDb>(o => o.UseSqlite($"Data Source={file}"))
            .AddCqrs<TestDb>(typeof(CqrsTests).Assembly).BuildServiceProvider();
        Get<DbContext>().Database.EnsureCreated();
    }

    /// <summary>
    /// Each call opens a new scope and therefore a new DbContext, so a read sees only data that was
    /// saved.
    /// </summary>
    private T Get<T>() where T : notnull => _services.CreateScope().ServiceProvider.GetRequiredService<T>();

    private async Task<IEnumerable<object>> StoreAndProcess(params object[] commands)
    {
        var db = Get<DbContext>();
        db.AddRange(commands.Select(c => new InternalCommand(c)));
        await db.SaveChangesAsync();
        return await Get<IExecutor>().ExecuteCommandAsync(new ProcessInternalCommandsCommand());
    }

    [Fact]
    public async Task Processing_runs_stored_commands_once_and_marks_each()
    {
        // The test expects 5 from Add(2,3) and 14 from Wait; the Row commands return no value, and
        // "text" fails type lookup.
        Assert.Equal(new object[] { 5, 14 }, await StoreAndProcess(new Add(2, 3), new Wait(), new Row(0, false), new Row(0, true), "text"));
        // Every row was marked in the first run, so the second run finds none unprocessed and
        // returns nothing.
        Assert.Empty(await StoreAndProcess());
        // Rows come back in insertion order: only Row(0, true) and "text" carry errors.
        Assert.Equal([null, null, null, "Failed.", "Type System.String not found."], Get<TestDb>().Commands.Select(c => c.Error));
    }

    [Fact]
    public async Task Processing_inside_processing_is_turned_away() =>
        Assert.Equal(["Processing already in progress."], (IEnumerable<object>)Assert.Single(await StoreAndProcess(new Nested())));

    [Fact]
    public async Task Transactional_command_saves_its_changes_only_when_it_returns()
    {
        await Get<IExecutor>().ExecuteCommandAsync(new Row(0, false));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<IExecutor>().ExecuteCommandAsync(new Row(0, true)));
        // Only the first Row is saved; the second was rolled back when its handler threw.
        Assert.Single(Get<TestDb>().Rows);
    }
}
