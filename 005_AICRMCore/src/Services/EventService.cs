/*
 * Forwards event operations to an event repository: creating, reading, updating and deleting
 * events, linking and unlinking customers, and listing an event's participants.
 * LinkCustomerAsync is the only method that builds an entity itself.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// Holds no state besides the repository reference set in the constructor.
/// </summary>
public class EventService : IEventService
{
    private readonly IEventRepository _eventRepository;

    /// <summary>
    /// 指定したイベントリポジトリを使用して EventService の新しいインスタンスを初期化します。
    /// </summary>
    /// <param name="eventRepository">イベント情報へのアクセスに使用する IEventRepository の実装。</param>
    public EventService(IEventRepository eventRepository)
    {
        // The repository is stored as given and is not checked for null.
        _eventRepository = eventRepository;
    }

    /// <summary>
    /// すべてのイベントを非同期に取得します。
    /// </summary>
    public Task<IEnumerable<Event>> GetAllEventsAsync() => _eventRepository.GetAllAsync();

    /// <summary>
    /// 指定した識別子に対応するイベントを非同期で取得します。
    /// </summary>
    /// <param name="id">取得するイベントの識別子。</param>
    /// <returns>指定した ID を持つ <see cref="Event"/> を含むタスク。存在しない場合は null を含むタスクを返します。</returns>
    public Task<Event?> GetEventByIdAsync(int id) => _eventRepository.GetByIdAsync(id);

    /// <summary>
    /// イベントを作成します。
    /// </summary>
    /// <param name="ev">追加するイベント。</param>
    /// <returns>非同期で作成されたイベントを返します。</returns>
    public Task<Event> CreateEventAsync(Event ev) => _eventRepository.AddAsync(ev);

    /// <summary>
    /// イベントの変更を保存します。
    /// </summary>
    public Task<Event> UpdateEventAsync(Event ev) => _eventRepository.UpdateAsync(ev);

    /// <summary>
    /// Records that a customer was met at an event. Nothing here checks that the customer or the
    /// event exists; that is left to the repository.
    /// </summary>
    public async Task LinkCustomerAsync(int customerId, int eventId, DateTime metAt, string? notes)
    {
        // Null notes are stored as an empty string, so saved links never hold null Notes. metAt is
        // stored unchanged.
        var customerEvent = new CustomerEvent
        {
            CustomerId = customerId,
            EventId = eventId,
            MetAt = metAt,
            Notes = notes ?? string.Empty
        };
        // A repeated link for the same customer and event is not checked here; how it is handled
        // depends on AddCustomerEventAsync.
        await _eventRepository.AddCustomerEventAsync(customerEvent);
    }

    /// <summary>
    /// 指定した顧客とイベントの関連付けを解除します。
    /// </summary>
    /// <param name="customerId">イベントとの関連付けを解除する顧客の ID。</param>
    /// <param name="eventId">関連付けを解除するイベントの ID。</param>
    /// <returns>関連付けの解除が完了した際に結果が返る <see cref="System.Threading.Tasks.Task"/>。</returns>
    public Task UnlinkCustomerAsync(int customerId, int eventId) =>
        _eventRepository.RemoveCustomerEventAsync(customerId, eventId);

    /// <summary>
    /// 指定したイベントに参加した顧客を取得します。
    /// </summary>
    /// <param name="eventId">参加者を取得するイベントの ID。</param>
    /// <returns>
    /// 指定した ID のイベントに参加した顧客の列挙可能コレクションを非同期に返します。
    /// </returns>
    public Task<IEnumerable<Customer>> GetParticipantsAsync(int eventId) =>
        _eventRepository.GetCustomersByEventIdAsync(eventId);

    /// <summary>
    /// 指定したIDに対応するイベントを非同期に削除します。
    /// </summary>
    /// <param name="id">削除対象のイベントのID。</param>
    /// <returns>非同期の削除処理を表す <see cref="Task"/>。</returns>
    public Task DeleteEventAsync(int id) => _eventRepository.DeleteAsync(id);
}
