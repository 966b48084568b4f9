/*
 * Exposes message-template queries and changes by passing each call straight to the repository and
 * returning its result unchanged. No validation, caching or mapping is added, so the repository
 * alone decides behaviour for unknown ids, duplicates and failures.
 */
using AI_CRM.Core.Domain.Entities;
using AI_CRM.Core.Domain.Enums;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services
{
    /// <summary>
    /// メッセージテンプレートに関するビジネスロジックを処理するサービスクラス。
    /// </summary>
    public class MessageTemplateService : IMessageTemplateService
    {
        private readonly IMessageTemplateRepository _repository;

        public MessageTemplateService(IMessageTemplateRepository repository)
        {
            _repository = repository;
        }

        public async Task<IEnumerable<MessageTemplate>> GetAllTemplatesAsync()
        {
            return await _repository.GetAllAsync();
        }

        public async Task<IEnumerable<MessageTemplate>> GetTemplatesByTypeAsync(TemplateType type)
        {
            return await _repository.GetByTypeAsync(type);
        }

        /// <summary>
        /// The only lookup that requests attachments; the list methods return whatever GetAllAsync
        /// and GetByTypeAsync load.
        /// </summary>
        public async Task<MessageTemplate?> GetTemplateByIdAsync(int id)
        {
            return await _repository.GetByIdWithAttachmentsAsync(id);
        }

        public async Task<MessageTemplate> CreateTemplateAsync(MessageTemplate template)
        {
            return await _repository.AddAsync(template);
        }

        /// <summary>
        /// A null from the repository is passed through unchanged to the caller.
        /// </summary>
        public async Task<MessageTemplate?> UpdateTemplateAsync(MessageTemplate template)
        {
            return await _repository.UpdateAsync(template);
        }

        public async Task DeleteTemplateAsync(int id)
        {
            await _repository.DeleteAsync(id);
        }
    }
}
