/* Stand-in for the FlickrNet library and the Flickr service behind it, which can't be had
   here. It keeps the Flickr account in a folder: the one named by FLICKR_ACCOUNT, or "flickr"
   in the current folder. An album is sets/<photoset id>.txt (title, then one photo id a line);
   a photo is photos/<photo id><extension> with photos/<photo id>.txt beside it. Sign-in is a
   plain stand-in: frobs and tokens are new each time and are not checked. */

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FlickrNet
{
    public enum AuthLevel { Write }

    public class FlickrException : Exception
    {
        public FlickrException(string message) : base(message) { }
    }

    public class Auth
    {
        public string Token;
    }

    public class Photoset
    {
        public string PhotosetId;
        public string Title;
    }

    public class Photosets
    {
        public Photoset[] PhotosetCollection;
    }

    public class Flickr
    {
        private string m_apiKey;
        private string m_account = Environment.GetEnvironmentVariable("FLICKR_ACCOUNT") ?? "flickr";

        public Flickr(string apiKey, string sharedSecret) : this(apiKey, sharedSecret, "") { }

        /// <summary>
        /// The secret and token are ignored here, unlike FlickrNet, which keeps them for signed
        /// calls.
        /// </summary>
        public Flickr(string apiKey, string sharedSecret, string token)
        {
            m_apiKey = apiKey;
        }

        /* a folder of the account; the service refuses every call without an API key */

        private string Folder(string name)
        {
            if (string.IsNullOrEmpty(m_apiKey)) {
                throw new FlickrException("Invalid API Key");
            }
            return Path.Combine(m_account, name);
        }

        /* sign-in */

        public string AuthGetFrob()
        {
            Folder("");
            return Guid.NewGuid().ToString("N");
        }

        public string AuthCalcUrl(string frob, AuthLevel level)
        {
            Folder("");
            // Unlike FlickrNet, this URL carries no api_sig signature.
            return "https://www.flickr.com/services/auth/?api_key=" + m_apiKey + "&perms=write&frob=" + frob;
        }

        public Auth AuthGetToken(string frob)
        {
            Folder("");
            return new Auth { Token = Guid.NewGuid().ToString("N") };
        }

        /* albums, in order of id */

        public Photosets PhotosetsGetList()
        {
            string sets = Folder("sets");
            List<Photoset> list = new List<Photoset>();
            if (Directory.Exists(sets)) {
                foreach (string file in Directory.GetFiles(sets, "*.txt")) {
                    list.Add(new Photoset { PhotosetId = Path.GetFileNameWithoutExtension(file),
                        Title = File.ReadLines(file).FirstOrDefault() });
                }
            }
            list.Sort((a, b) => a.PhotosetId.Length != b.PhotosetId.Length
                ? a.PhotosetId.Length - b.PhotosetId.Length : string.CompareOrdinal(a.PhotosetId, b.PhotosetId));
            return new Photosets { PhotosetCollection = list.ToArray() };
        }

        public void PhotosetsAddPhoto(string photosetId, string photoId)
        {
            string file = Path.Combine(Folder("sets"), photosetId + ".txt");
            File.WriteAllLines(file, File.ReadAllLines(file).Concat(new[] { photoId }));
        }

        /* photos */

        public string UploadPicture(string filename, string title, string description, string tags,
            bool isPublic, bool isFamily, bool isFriend)
        {
            string photos = Folder("photos");
            int id = 1;

            Directory.CreateDirectory(photos);
            while (File.Exists(Path.Combine(photos, id + ".txt"))) {
                id++;
            }
            try {
                File.Copy(filename, Path.Combine(photos, id + Path.GetExtension(filename)));
            } catch (Exception ex) {
                throw new FlickrException(ex.Message);
            }
            File.WriteAllLines(Path.Combine(photos, id + ".txt"), new[] { "title=" + title,
                "description=" + description, "tags=" + tags, "ispublic=" + (isPublic ? 1 : 0),
                "isfamily=" + (isFamily ? 1 : 0), "isfriend=" + (isFriend ? 1 : 0) });
            return id.ToString();
        }

        public void PhotosGeoSetLocation(string photoId, double latitude, double longitude)
        {
            File.AppendAllLines(Path.Combine(Folder("photos"), photoId + ".txt"), new[] {
                "latitude=" + latitude.ToString(CultureInfo.InvariantCulture),
                "longitude=" + longitude.ToString(CultureInfo.InvariantCulture) });
        }
    }
}
