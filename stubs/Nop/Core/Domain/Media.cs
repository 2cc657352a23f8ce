// Stand-in for nopCommerce (Nop.Core.Domain.Media).
namespace Nop.Core.Domain.Media;

public class Download : BaseEntity
{
    public Guid DownloadGuid { get; set; }
    public bool UseDownloadUrl { get; set; }
    public string DownloadUrl { get; set; }
    public byte[] DownloadBinary { get; set; }
    public string ContentType { get; set; }
    public string Filename { get; set; }
    public string Extension { get; set; }
    public bool IsNew { get; set; }
}

public class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
    public string AltAttribute { get; set; }
    public string TitleAttribute { get; set; }
    public bool IsNew { get; set; }
}

public class PictureBinary : BaseEntity
{
    public int PictureId { get; set; }
    public byte[] BinaryData { get; set; }
}
