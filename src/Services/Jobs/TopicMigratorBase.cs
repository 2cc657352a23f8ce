using System.Globalization;
using MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Domain;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Services.Jobs;

/// <summary>
/// Base of the migrators that import PrestaShop pages as topics.
/// </summary>
public abstract class TopicMigratorBase : EntityMigratorBase
{
    #region Fields

    protected readonly IRepository<Topic> _topicRepository;
    protected readonly ITopicService _topicService;
    protected readonly ITopicTemplateService _topicTemplateService;

    #endregion

    #region Ctor

    protected TopicMigratorBase(MigrationServices services,
        IRepository<Topic> topicRepository,
        ITopicService topicService,
        ITopicTemplateService topicTemplateService)
        : base(services)
    {
        _topicRepository = topicRepository;
        _topicService = topicService;
        _topicTemplateService = topicTemplateService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the topic with the system name that no imported page is mapped to yet, or null.
    /// </summary>
    /// <param name="systemName">The system name.</param>
    protected virtual async Task<Topic> GetUnmappedTopicAsync(string systemName)
    {
        var topic = await _topicRepository.Table.FirstOrDefaultAsync(item => item.SystemName == systemName);
        if (topic == null)
            return null;

        return await _services.MapService.GetByNopIdAsync(null, PrestashopEntityType.CmsPage, topic.Id) == null ? topic : null;
    }

    /// <summary>
    /// Gets the system name, with a number appended when a topic already has it.
    /// </summary>
    /// <param name="systemName">The wanted system name.</param>
    protected virtual async Task<string> GetUniqueSystemNameAsync(string systemName)
    {
        var candidate = systemName;

        for (var number = 2; await _topicRepository.Table.AnyAsync(item => item.SystemName == candidate); number++)
            candidate = systemName + "-" + number.ToString(CultureInfo.InvariantCulture);

        return candidate;
    }

    /// <summary>
    /// Gets the topic template of the settings when it exists, else the first topic template.
    /// </summary>
    /// <param name="context">Migration context.</param>
    protected virtual async Task<int> GetTopicTemplateIdAsync(MigrationContext context)
    {
        var templates = await _topicTemplateService.GetAllTopicTemplatesAsync();

        return (templates.FirstOrDefault(template => template.Id == context.Settings.TopicTemplateId) ?? templates.FirstOrDefault())?.Id ?? 0;
    }

    #endregion
}
