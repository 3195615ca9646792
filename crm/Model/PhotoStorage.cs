namespace PhotoStorage
{
    /// <summary>The kind of an accreditation photo (named only by PhotoRepository's unused NewPhoto delegate).</summary>
    public enum PhotoType { }

    /// <summary>The request of the photo server's get.php: Date as yyyyMMdd.</summary>
    public class PhotoDto
    {
        public string Name { get; set; }
        public string Date { get; set; }
        public string Type { get; set; }
    }

    public class LoadPhotoDto
    {
        public byte[] Photo { get; set; }
    }
}
