/*
 * Represents one file attached to a Gitea release, backed by the HTTP client of the release's
 * repository. An id of -1 marks an attachment that is not on the server. LoadJson fills the id,
 * name and download URL from the server's JSON, and Create and Delete keep id in step with the
 * server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using bralatra.json;

namespace bralatra.build.repositories.gitea
{
    public class GiteaAttachment : Attachment
    {

        private int id = -1;
        private string downloadURL;
        
        public override Release Release => GiteaRelease;
        public        GiteaRelease GiteaRelease { get; }

        /// <summary>
        /// Id and DownloadURL cannot be assigned from outside; they change only through LoadJson.
        /// </summary>
        public override int     Id
        {
            set => throw new NotImplementedException();
            get => id;
        }

        public override string Name { get; set; }

        public override string DownloadURL
        {
            set => throw new NotImplementedException();
            get => downloadURL;
        }

        

        public GiteaAttachment(GiteaRelease giteaRelease)
        {
            GiteaRelease = giteaRelease;
        }    
        
        public GiteaAttachment(GiteaRelease giteaRelease,JSONObject jsonAttachment) : this(giteaRelease)
        {
            LoadJson(jsonAttachment);
        }

        private void LoadJson(JSONObject jsonAttachment)
        {
            // The JSON number is unboxed as long before being narrowed to int.
            id = (int) (long) jsonAttachment["id"].ToNative();
            Name = jsonAttachment["name"].ToNative().ToString();
            downloadURL = jsonAttachment["browser_download_url"].ToNative().ToString();
        }

        public override void Delete()
        {
            // Nothing is sent for an attachment that was never uploaded, and resetting id
            // afterwards turns a repeated call into a no-op.
            if (id != -1)
            {
                var response = GiteaRelease.GiteaRepository.Client.Delete("repos", GiteaRelease.GiteaRepository.Owner,
                    GiteaRelease.GiteaRepository.Name, "releases", GiteaRelease.Id.ToString(), "assets", id.ToString());

                // The server must answer 204 No Content; any other status leaves id unchanged and
                // throws.
                if (204 != (int) response)
                {
                    throw new Exception($"could not delete attachment {GiteaRelease.Id}/{id}");
                }

                id = -1;
            }
        }

        public override void Create(string localPath)
        {
            using (FileStream fs = new FileStream(localPath,FileMode.Open))
            {
                var fileContent = new StreamContent(fs);
                var form = new MultipartFormDataContent();
                // The multipart field is "attachment" with Name as its file name, and the same
                // Name is passed as the query parameter.
                form.Add(fileContent,"attachment",Name);
                    
                JSONValue response;
                if (HttpStatusCode.Created != GiteaRelease.GiteaRepository.Client.PostContent(form, out response, "repos",
                    GiteaRelease.GiteaRepository.Owner, GiteaRelease.GiteaRepository.Name, "releases",GiteaRelease.Id.ToString(),$"assets?name={Name}"))
                {
                    throw new Exception($"could not create attachment to release: {localPath}");
                }

                // The new asset is uploaded before the old one is deleted, so a failed upload
                // keeps the previous attachment; on success this object then takes the new id and
                // URL.
                if (id != -1)
                {
                    Delete();
                }
                
                LoadJson(response as JSONObject);
            }
        }
    }
}
