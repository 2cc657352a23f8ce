// Stand-in for nopCommerce (Nop.Services.ScheduleTasks): stored tasks, and a runner that executes
// each enabled task by its Type on its interval.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => _taskRepository.GetByIdAsync(taskId);

    public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;
        return await _taskRepository.Table.Where(t => t.Type == type).OrderByDescending(t => t.Id).FirstOrDefaultAsync();
    }

    public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
    {
        return await _taskRepository.Table.Where(t => showHidden || t.Enabled).OrderBy(t => t.Id).ToListAsync();
    }

    public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

    public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

    public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
}

/// <summary>Runs due tasks; each run in its own service scope.</summary>
public class ScheduleTaskRunner : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;

    public ScheduleTaskRunner(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>How often due tasks are looked for.</summary>
    public static TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    public static Type FindType(string typeName) =>
        Type.GetType(typeName) ?? AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(typeName.Split(',')[0].Trim())).FirstOrDefault(t => t != null);

    /// <summary>Executes every enabled task whose interval has passed.</summary>
    public async Task RunDueTasksAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        foreach (var task in await taskService.GetAllTasksAsync())
        {
            if (task.LastStartUtc.HasValue && task.LastStartUtc.Value.AddSeconds(task.Seconds) > DateTime.UtcNow)
                continue;
            var type = FindType(task.Type);
            if (type == null)
                continue;
            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            try
            {
                using var taskScope = _serviceProvider.CreateScope();
                var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(taskScope.ServiceProvider, type);
                await instance.ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Task '{task.Name}' failed", exception);
                if (task.StopOnError)
                    task.Enabled = false;
            }
            task.LastEndUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
        }
    }

    /// <summary>
    /// This stub runs due tasks in process from one polling loop, unlike nopCommerce, whose task
    /// threads start each task by requesting the site's own run-task URL.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunDueTasksAsync();
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // the database may be busy; try again on the next tick
            }
            await Task.Delay(PollInterval, stoppingToken).ContinueWith(_ => { });
        }
    }
}
