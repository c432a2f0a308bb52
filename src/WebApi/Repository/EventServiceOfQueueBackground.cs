/*
 * Base for hosted services that consume one event key through a queue. The constructor registers
 * the service with EventService, and that handler enqueues each payload and starts the processing
 * loop if it has stopped. A background task then lets a derived class reload saved items.
 * ExecuteAsync hands items to at most MaxThreadCount concurrent tasks and ends once the queue and
 * its tasks are empty; the next enqueue restarts it. StopAsync saves whatever items remain.
 */
using System.Collections.Concurrent;

namespace net.xBei.WebApi.Repository;

/// <summary>
/// Queue item holding the payload and how many times handling it has failed.
/// </summary>
public class EventData<T>
{
    public T? Data { get; set; }
    public int Times { get; set; }
}

/// <summary>
/// 基于事件服务的队列后台服务模板
/// </summary>
/// <typeparam name="T">事件数据类型</typeparam>
public abstract class EventQueueBackgroundService<T> : BackgroundService, IEventService
{
    /// <summary>
    /// 服务名称
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// 事件键名
    /// </summary>
    public abstract string EventKey { get; }

    /// <summary>
    /// 最大线程数
    /// </summary>
    public virtual int MaxThreadCount { get; } = 1;

    /// <summary>
    /// 最大重试倍数
    /// </summary>
    protected virtual int MaxTryCount { get; } = 3;

    /// <summary>
    /// 处理 Event
    /// </summary>
    /// <param name="data"></param>
    protected abstract Task FireAsync(EventData<T> data);

    private readonly ConcurrentQueue<EventData<T>> queue = new();
    /// <summary>
    /// Counts free processing slots; each dequeued item holds one until its handling, including any
    /// retry delay, finishes.
    /// </summary>
    private readonly SemaphoreSlim semaphore;
    private readonly ILogger logger;

    protected ConcurrentQueue<EventData<T>> Queue => queue;
    protected ILogger Logger => logger;
    /// <summary>
    /// Slots in use: MaxThreadCount 4 with 1 free slot gives 3.
    /// </summary>
    public int ThreadCount => this.MaxThreadCount - semaphore.CurrentCount;
    public int TaskCount => queue.Count;
    /// <summary>
    /// 任务没有时的等待时间
    /// </summary>
    protected virtual int MillisecondsDelay => 100;
    /// <summary>
    /// 事件服务
    /// </summary>
    protected EventService EventService { get; }

    protected EventQueueBackgroundService(EventService eventService, ILogger logger)
    {
        EventService = eventService;
        this.logger = logger;
        semaphore = new SemaphoreSlim(MaxThreadCount, MaxThreadCount);

        // 注册事件处理
        eventService.On<T>(new(this, async (data) =>
        {
            bool r = Enqueue(data);
            StartIfStopped();
            return r;
        }));

        // 加载队列
        _ = Task.Run(async () =>
        {
            await Task.Delay(100);
            this.logger.LogInformation("[{Name}]加载任务队列...", Name);
            // Derived classes restore saved items here; the base does nothing.
            await ReloadQueueAsync();
            this.logger.LogInformation("[{Name}]加载任务队列完成", Name);
            // The first loop may already have ended on an empty queue.
            if (!queue.IsEmpty)
            {
                StartIfStopped();
            }
        });
    }

    /// <summary>
    /// Set by StartIfStopped and cleared when ExecuteAsync ends.
    /// </summary>
    protected bool isRunning = false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var tasks = new List<Task>();
        while (!stoppingToken.IsCancellationRequested)
        {
            // Waiting before dequeuing caps concurrent items at MaxThreadCount.
            await semaphore.WaitAsync(stoppingToken);
            if (queue.TryDequeue(out var data))
            {
                tasks.Add(ProcessQueueItemAsync(data, stoppingToken));
            }
            else
            {
                // Returns the unused slot. While tasks still run, the loop polls again after
                // MillisecondsDelay, because those tasks may requeue items for retry.
                semaphore.Release();

                if (tasks.Count == 0)
                {
                    // 没有活动的任务，退出
                    break;
                }

                await Task.Delay(MillisecondsDelay, stoppingToken);
            }

            // Drops finished tasks so the empty-queue check above sees only work still in
            // progress.
            tasks.RemoveAll(t => t.IsCompleted); // 清理已完成的任务
        }

        await Task.WhenAll(tasks.Where(t => !t.IsCompleted));
        isRunning = false;
        // An item enqueued after the last empty dequeue found the loop still running.
        if (!queue.IsEmpty && !stoppingToken.IsCancellationRequested)
        {
            StartIfStopped();
        }
    }

    /// <summary>
    /// Starts the loop again unless it is running.
    /// </summary>
    private void StartIfStopped()
    {
        if (!isRunning)
        {
            isRunning = true;
            // StartAsync runs ExecuteAsync again on the same instance; the returned task is not
            // awaited.
            _ = StartAsync(CancellationToken.None);
        }
    }

    private async Task ProcessQueueItemAsync(EventData<T> data, CancellationToken cancellationToken)
    {
        try
        {
            await FireAsync(data);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{Name}] 处理队列项失败", Name);
            // The retry is awaited inside the try, so its backoff holds the slot until the finally
            // releases it.
            await RetryAsync(data);
        }
        finally
        {
            semaphore.Release();
        }
    }

    // 用于重新加载队列的方法（模版方法）
    public virtual async Task ReloadQueueAsync()
    {
        // 由子类实现特定的逻辑
        await Task.CompletedTask;
    }

    // 用于保存队列的方法（模版方法）
    public virtual async Task SaveQueueAsync()
    {
        // 由子类实现特定的逻辑
        await Task.CompletedTask;
    }

    /// <summary>
    /// 停止服务
    /// </summary>
    /// <param name="cancellationToken"></param>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("[{Name}]停止监听...", Name);

        // Saving happens only when items remain, and before base.StopAsync cancels the loop.
        if (!queue.IsEmpty)
        {
            logger.LogInformation("[{Name}]保存任务队列", Name);
            await SaveQueueAsync();
        }

        logger.LogInformation("[{Name}]停止监听", Name);
        await base.StopAsync(cancellationToken);
    }

    protected virtual bool Enqueue(T data)
    {
        queue.Enqueue(new() { Data = data, Times = 0 });
        return true;
    }

    protected async Task RetryAsync(EventData<T> eventData)
    {
        eventData.Times++;
        // With MaxTryCount 3, the first failure waits 100 ms and requeues, the second waits 200 ms
        // and requeues, and the third drops the item, so there are at most three attempts.
        if (eventData.Times >= MaxTryCount)
            return;
        await Task.Delay(MillisecondsDelay * eventData.Times);
        queue.Enqueue(eventData);
        StartIfStopped();
    }
}
