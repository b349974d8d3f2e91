/*
 * Base type for a file attached to a release, with upload and delete left to each repository
 * implementation.
 */
namespace bralatra.build.repositories
{
    public abstract class Attachment
    {
        public abstract Release Release { get; }

        public abstract int Id { get; set; }
        public abstract string Name { get; set; }
        public abstract string DownloadURL { get; set; }
        
        public abstract void Create(string localPath);
        public abstract void Delete();

        /// <summary>
        /// Equality and hashing use Id alone, so two attachments with the same Id compare equal
        /// even when their names differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Attachment a)
            {
                return Id.Equals(a.Id);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
