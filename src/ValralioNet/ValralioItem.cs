using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Valralio.Foundation;

namespace ValralioNet
{
    /// <summary>
    /// An item of a container, read through its attributes; a media item has Media children, each
    /// with Part children.
    /// </summary>
    public sealed class ValralioItem
    {
        private readonly XElement element;

        public ValralioItem(ValralioClient client, XElement element)
        {
            Client = client;
            this.element = element;
        }

        public ValralioClient Client { get; }
        public bool IsMediaItem => element.Elements("Media").Any();
        public List<ValralioMedia> Media => element.Elements("Media").Select(m => new ValralioMedia(this, m)).ToList();

        /// <summary>
        /// True when every synced part's file is in sync storage.
        /// </summary>
        public bool IsAccessible => Media.SelectMany(m => m.Parts).All(p => p.IsAccessible);

        public string Get(string name) => element.Attribute(name)?.Value;

        public T Get<T>(string name)
        {
            var value = Get(name);
            return value == null ? default : (T) Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        public string GetTitle() => Get("title");

        public string GetAudioTag() => Get("playQueueItemID") ?? Get("key");

        /// <summary>
        /// The server's photo transcoder address for the first of the image attributes that the item
        /// has, or null.
        /// </summary>
        public Uri GetPhotoTranscodeUri(MediaResolution resolution, string[] attributes)
        {
            var image = attributes.Select(Get).FirstOrDefault(a => a != null);
            return image == null ? null : Client.GetUri($"/photo/:/transcode?width={resolution.X}&height={resolution.Y}&url={Uri.EscapeDataString(image)}");
        }

        /// <summary>
        /// True when the item comes from the device's own server of the sync folder.
        /// </summary>
        public bool IsLocallySyncedItem() => Client.Server.ActiveConnection?.Address.IsLocalhost() == true;

        /// <summary>
        /// The synced copy of this item, found in sync storage by its ratingKey, or null; one whose
        /// parts are not all there only when includeIncomplete.
        /// </summary>
        public async Task<ValralioItem> GetLocallySyncedItemAsync(bool includeIncomplete)
        {
            var key = $"library/metadata/{Get("ratingKey")}";
            var path = SyncStorage.Current.GetLocalPath(key);
            if (Get("ratingKey") == null || !File.Exists(path))
                return null;

            var container = ValralioContainer.FromXml(HttpListener.Current.Client, key, XElement.Parse(await File.ReadAllTextAsync(path).ConfigureAwait(false)));
            var synced = container.Children.FirstOrDefault();
            return synced != null && (includeIncomplete || synced.IsAccessible) ? synced : null;
        }
    }

    public sealed class ValralioMedia
    {
        internal ValralioMedia(ValralioItem item, XElement element)
        {
            Item = item;
            Parts = element.Elements("Part").Select(p => new ValralioPart(item, p)).ToList();
        }

        public ValralioItem Item { get; }
        public List<ValralioPart> Parts { get; }
    }

    public sealed class ValralioPart
    {
        internal ValralioPart(ValralioItem item, XElement element)
        {
            Item = item;
            Key = element.Attribute("key")?.Value;
            File = element.Attribute("file")?.Value;
        }

        public ValralioItem Item { get; }
        public string Key { get; }

        /// <summary>
        /// For a synced part, its file's path relative to the sync folder.
        /// </summary>
        public string File { get; }

        public bool IsSynced => File != null && System.IO.File.Exists(SyncStorage.Current.GetLocalPath(File));
        public bool IsAccessible => File == null ? Key != null : IsSynced;
    }
}
