/*
 * Exercises the local file storage manager and the cron job scheduler end to end. Storage writes,
 * reads and deletes one file in a fresh temp directory. The scheduler builds a job through
 * dependency injection, and the job reports back through the JobSignal singleton. The job
 * completes the signal's task with its key, and the test awaits that task with a timeout.
 */
using FENRENOR.Infrastructure.Application;
using FENRENOR.Infrastructure.Storages.Local.Abstract;
using FENRENOR.Infrastructure.Storages.Local.Concrete;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using WellaTec.CronJobs;

namespace Backend.Tests;

public record FileEntry(string FileLocation, string FileName) : IFileEntry;

public class JobSignal
{
    /// <summary>
    /// Continuations run asynchronously, so the awaiting test does not resume inline on the
    /// scheduler thread that calls TrySetResult.
    /// </summary>
    public TaskCompletionSource<string> Ran { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public class ReportJob : IJob
{
    private readonly JobSignal _signal;

    public ReportJob(JobSignal signal)
    {
        _signal = signal;
    }

    public Task Execute(IJobExecutionContext context)
    {
        // TrySetResult is used because the hourly trigger may fire again. A JobKey prints as
        // group.name, so "report" in "nightly" gives "nightly.report".
        _signal.Ran.TrySetResult(context.JobDetail.Key.ToString());
        return Task.CompletedTask;
    }
}

public class StorageAndJobTests
{
    [Fact]
    public async Task LocalFileStorage_WritesReadsAndDeletesAFile()
    {
        IFileStorageManager storage = new LocalFileStorageManager();
        var root = Directory.CreateTempSubdirectory().FullName;
        var entry = new FileEntry(root, "invoice.txt");

        await using (var stream = storage.CreateAsync(entry))
        {
            await stream.WriteAsync("hello"u8.ToArray());
        }

        // The location "." plus the root argument is expected to resolve to the same file that was
        // written under root.
        Assert.Equal("hello"u8.ToArray(), await storage.ReadAsync(new FileEntry(".", "invoice.txt"), root));
        await storage.DeleteAsync(entry);
        Assert.False(File.Exists(Path.Combine(root, "invoice.txt")));
        // Deleting the already removed file again is expected to complete without an exception.
        await storage.DeleteAsync(entry);
    }

    [Fact]
    public async Task ScheduleJob_RunsTheJobWithItsDependencies()
    {
        var signal = new JobSignal();
        using var provider = new ServiceCollection().AddLogging().AddSingleton(signal).AddCronJobServices().BuildServiceProvider(validateScopes: true);

        var hourly = CronJobBuilder.Create().StartNow().WithSimpleSchedule(s => s.WithIntervalInHours(1).RepeatForever());
        await CronJobScheduler.ScheduleJob<ReportJob>("report", "nightly", hourly, provider);

        Assert.Equal("nightly.report", await signal.Ran.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        // The job key "nightly.report" already exists, so scheduling it again raises
        // ObjectAlreadyExistsException.
        await Assert.ThrowsAsync<ObjectAlreadyExistsException>(() =>
            CronJobScheduler.ScheduleJob<ReportJob>("report", "nightly", CronJobBuilder.Create().StartNow(), provider));
    }
}
