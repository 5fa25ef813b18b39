/*
 * Sets up a SQLite-backed AppDbContext with the library and stores three Add commands as
 * InternalCommand rows. It then runs ProcessInternalCommandsCommand through IExecutor and prints
 * the returned results, followed by each stored row's data, processed time and error.
 */
using IxneLio.Core.CQRS.Application;
using IxneLio.Core.CQRS.Domain;
using IxneLio.Core.CQRS.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using var scope = new ServiceCollection()
    .AddDbContext<AppDbContext>(o => o.UseSqlite("Data Source=example.db"))
    .AddCqrs<AppDbContext>(typeof(Add).Assembly)
    .BuildServiceProvider().CreateScope();

var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
db.Database.EnsureCreated();
// int.MaxValue + 1 overflows in AddHandler's checked addition, so that command's handler throws an
// OverflowException instead of wrapping to a negative number.
db.AddRange(new InternalCommand(new Add(2, 3)), new InternalCommand(new Add(40, 2)), new InternalCommand(new Add(int.MaxValue, 1)));
db.SaveChanges();

var results = await scope.ServiceProvider.GetRequiredService<IExecutor>().ExecuteCommandAsync(new ProcessInternalCommandsCommand());
Console.WriteLine($"Results: {string.Join(", ", results)}");
foreach (var c in db.Set<InternalCommand>())
{
    Console.WriteLine($"{c.Data} processed {c.ProcessedDate:u} error {c.Error}");
}

public record Add(int A, int B) : ICommand<int>;

public class AddHandler : ICommandHandler<Add, int>
{
    public Task<int> Handle(Add command, CancellationToken cancellationToken) => Task.FromResult(checked(command.A + command.B));
}

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<InternalCommand>();
}
