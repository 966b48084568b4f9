/*
 * Fills in missing name readings for customers in batches of 50 through the card-scan service. It
 * selects customers with both readings blank and at least one name part present, sends each batch
 * as request items, matches results back by Id, and saves customers that got any reading. Every
 * selected customer is counted once as updated, skipped or failed, so progress reaches total
 * exactly when the loop ends.
 */
using System.Text.Json;
using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

public class KanaBackfillService : IKanaBackfillService
{
    private ICardScanService _cardScanService;
    private ICustomerRepository _customerRepository;

    public KanaBackfillService(ICardScanService cardScanService, ICustomerRepository customerRepository)
    {
        _cardScanService = cardScanService;
        _customerRepository = customerRepository;
    }

    private const int BatchSize = 50;

    public async Task<KanaBackfillResult> BackfillAsync(
        IProgress<(int done, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // かな未生成で、氏名（姓または名）が空でない顧客を走査する
        var customers = (await _customerRepository.GetAllForContactSyncAsync())
            .Where(c =>
                string.IsNullOrWhiteSpace(c.LastNameKana)
                && string.IsNullOrWhiteSpace(c.FirstNameKana)
                && (!string.IsNullOrWhiteSpace(c.LastName) || !string.IsNullOrWhiteSpace(c.FirstName)))
            .ToList();

        var total = customers.Count;
        var updated = 0;
        var skipped = 0;
        var failed = 0;
        var done = 0;

        progress?.Report((0, total));

        // Chunk yields batches of at most 50, so 120 customers make requests of 50, 50 and 20.
        foreach (var batch in customers.Chunk(BatchSize))
        {
            // Cancellation is checked before each batch and each customer and throws, so customers
            // saved earlier stay updated and no result is returned.
            cancellationToken.ThrowIfCancellationRequested();

            // Email is the customer's first non-blank address, or "" when there is none.
            var items = batch.Select(c => new KanaGenerateRequestItem
            {
                Id = c.Id,
                LastName = c.LastName,
                FirstName = c.FirstName,
                Company = c.Company,
                Email = c.EmailAddresses?.Select(e => e.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
            }).ToList();

            List<KanaGenerateResult?>? results;
            try
            {
                results = await _cardScanService.GenerateKanaBatchAsync(items);
            }
            catch (InvalidOperationException)
            {
                // API 呼び出しに失敗した場合: バッチ単位でスキップ継続
                failed += batch.Length;
                done += batch.Length;
                progress?.Report((done, total));
                continue;
            }
            catch (JsonException)
            {
                // API レスポンスの JSON が壊れている場合もバッチ単位でスキップ継続
                failed += batch.Length;
                done += batch.Length;
                progress?.Report((done, total));
                continue;
            }

            // API の Id→結果マップを作る（null 要素はマップに入れない＝スキップ扱い）
            var byId = results
                .Where(r => r is not null)
                .GroupBy(r => r!.Id)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var customer in batch)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Duplicate Ids in the response resolve to the first non-null item; an Id with no
                // item leaves result null and both readings empty.
                byId.TryGetValue(customer.Id, out var result);
                var lastKana = result?.LastNameKana?.Trim() ?? "";
                var firstKana = result?.FirstNameKana?.Trim() ?? "";

                if (lastKana.Length > 0 || firstKana.Length > 0)
                {
                    // Both readings are written even if one is empty, so a result with only a
                    // surname reading stores "" as the given-name reading.
                    customer.LastNameKana = lastKana;
                    customer.FirstNameKana = firstKana;
                    await _customerRepository.UpdateAsync(customer);
                    updated++;
                }
                else
                {
                    // API から返らなかった顧客・両方空は更新せずスキップする
                    skipped++;
                }

                done++;
                progress?.Report((done, total));
            }
        }

        return new KanaBackfillResult(updated, skipped, failed);
    }
}
