/*
 * Represents one release of a Gitea repository. It is created either from the repository alone or
 * from a release JSON object from the API. Uploads go through the repository's client to
 * repos/<owner>/<name>/releases/<id>/assets, so Id must hold the server's release id before
 * AddAttachement is called.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;

using bralatra.logging;
using bralatra.json;

namespace bralatra.build.repositories.gitea
{
    public class GiteaRelease : Release
    {
        public GiteaRepository GiteaRepository { get; }

        public override Repository Repository => GiteaRepository;

        public GiteaRelease(GiteaRepository repository)
        {
            GiteaRepository = repository;
        }

        /// <summary>
        /// Expects id, name, tag_name, body, draft and prerelease all to be present; the casts
        /// throw on other types.
        /// </summary>
        public GiteaRelease(GiteaRepository repository, JSONObject jsonRelease) : this(repository)
        {
            // The boxed number has to be unboxed as long first, because unboxing it straight to
            // int would throw.
            Id = (int)(long)jsonRelease["id"].ToNative();            
            Name = jsonRelease["name"].ToNative().ToString();
            TagName = jsonRelease["tag_name"].ToNative().ToString();
            Body = jsonRelease["body"].ToNative().ToString();
            IsDraft = (bool)jsonRelease["draft"].ToNative();
            IsPreRelease = (bool)jsonRelease["prerelease"].ToNative();            
        }

        /// <summary>
        /// The file is uploaded as multipart field "attachment" and also named in the query string;
        /// any status other than 201 throws.
        /// </summary>
        public override void AddAttachement(string localPath, string remoteFileName)
        {
            // FileMode.Open throws if localPath does not exist. The using block keeps the stream
            // open until the post has finished reading it.
            using( FileStream fileStream = new FileStream(localPath, FileMode.Open) )
            {
                StreamContent content = new StreamContent(fileStream);
                MultipartFormDataContent multipartContent = new MultipartFormDataContent();
                multipartContent.Add(content, "attachment", remoteFileName);

                if( HttpStatusCode.Created != GiteaRepository.Client.PostContent(multipartContent, out JSONValue responseAttachment, "repos", GiteaRepository.Owner, GiteaRepository.Name, "releases", this.Id.ToString(), $"assets?name={remoteFileName}") )
                {
                    throw new Exception($"could not create attachment to release: {localPath}");
                }
            }
        }

        /// <summary>
        /// Listing the attachments of a Gitea release is not supported, so only uploads work for
        /// this type.
        /// </summary>
        public override Attachement[] GetAttachements()
        {         
            throw new NotSupportedException();
        }
    }
}
