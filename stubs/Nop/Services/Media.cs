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

public interface IPictureService
{
    Task<Picture> GetPictureByIdAsync(int pictureId);
    Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true);
    Task DeletePictureAsync(Picture picture);
}

public class PictureService : IPictureService
{
    private readonly IRepository<Picture> _pictureRepository;
    private readonly IRepository<PictureBinary> _pictureBinaryRepository;

    public PictureService(IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository)
    {
        _pictureRepository = pictureRepository;
        _pictureBinaryRepository = pictureBinaryRepository;
    }

    public Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

    /// <summary>Stores the picture and its bytes.</summary>
    public async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true)
    {
        // This stub stores the bytes as given and always in the database, unlike nopCommerce,
        // which validates and may resize the image and can keep it on the file system.
        var picture = new Picture
        {
            MimeType = mimeType,
            SeoFilename = seoFilename,
            AltAttribute = altAttribute,
            TitleAttribute = titleAttribute,
            IsNew = isNew
        };
        await _pictureRepository.InsertAsync(picture);
        await _pictureBinaryRepository.InsertAsync(new PictureBinary { PictureId = picture.Id, BinaryData = pictureBinary });
        return picture;
    }

    /// <summary>Removes the picture and its bytes.</summary>
    public async Task DeletePictureAsync(Picture picture)
    {
        await _pictureBinaryRepository.DeleteAsync(b => b.PictureId == picture.Id);
        await _pictureRepository.DeleteAsync(picture);
    }
}
