// Stand-in for nopCommerce (Nop.Services.Topics): topics (CMS pages) and their templates.
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Services.Topics;

public interface ITopicService
{
    Task<Topic> GetTopicByIdAsync(int topicId);
    Task InsertTopicAsync(Topic topic);
    Task UpdateTopicAsync(Topic topic);
    Task DeleteTopicAsync(Topic topic);
}

public class TopicService : ITopicService
{
    private readonly IRepository<Topic> _topicRepository;

    public TopicService(IRepository<Topic> topicRepository)
    {
        _topicRepository = topicRepository;
    }

    public Task<Topic> GetTopicByIdAsync(int topicId) => _topicRepository.GetByIdAsync(topicId);

    public Task InsertTopicAsync(Topic topic) => _topicRepository.InsertAsync(topic);

    public Task UpdateTopicAsync(Topic topic) => _topicRepository.UpdateAsync(topic);

    public Task DeleteTopicAsync(Topic topic) => _topicRepository.DeleteAsync(topic);
}

public interface ITopicTemplateService
{
    Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync();
}

public class TopicTemplateService : ITopicTemplateService
{
    private readonly IRepository<TopicTemplate> _topicTemplateRepository;

    public TopicTemplateService(IRepository<TopicTemplate> topicTemplateRepository)
    {
        _topicTemplateRepository = topicTemplateRepository;
    }

    public async Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync() =>
        await _topicTemplateRepository.Table.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Id).ToListAsync();
}
