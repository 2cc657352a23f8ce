// Stand-in for nopCommerce (Nop.Services.Media).
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public interface IDownloadService
{
    Task<Download> GetDownloadByIdAsync(int downloadId);
    Task InsertDownloadAsync(Download download);
    Task DeleteDownloadAsync(Download download);
}

public class DownloadService : IDownloadService
{
    private readonly IRepository<Download> _downloadRepository;

    public DownloadService(IRepository<Download> downloadRepository)
    {
        _downloadRepository = downloadRepository;
    }

    public Task<Download> GetDownloadByIdAsync(int downloadId) => _downloadRepository.GetByIdAsync(downloadId);

    public Task InsertDownloadAsync(Download download) => _downloadRepository.InsertAsync(download);

    public Task DeleteDownloadAsync(Download download) => _downloadRepository.DeleteAsync(download);
}
