/*
 * Holds the items of one server container, each wrapping its XML element and the client that
 * fetched it. FromXml builds the container from a parsed reply, one item per child element in
 * document order. ShuffleLocalPlayQueueChildren can then reorder those items in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ValralioNet
{
    /// <summary>
    /// A MediaContainer: its child elements are the items.
    /// </summary>
    public sealed class ValralioContainer
    {
        public ValralioContainer(ValralioClient client, string key, int size)
        {
            Client = client;
            Key = key;
            Children = new List<ValralioItem>(size);
        }

        public ValralioClient Client { get; }
        public string Key { get; }
        public bool IsArtificial { get; set; }
        public bool IsLibraryContainer { get; set; } = true;
        public List<ValralioItem> Children { get; }

        internal static ValralioContainer FromXml(ValralioClient client, string key, XElement element)
        {
            var container = new ValralioContainer(client, key, 0);
            container.Children.AddRange(element.Elements().Select(e => new ValralioItem(client, e)));
            return container;
        }

        /// <summary>
        /// Shuffles the children in place; the same seed gives the same order.
        /// </summary>
        public void ShuffleLocalPlayQueueChildren(int seed)
        {
            var random = new Random(seed);
            // Fisher–Yates: each position i, from the last down to 1, swaps with a random j in
            // 0..i. Example: three children give swaps at i = 2 and i = 1; zero or one child gives
            // none.
            for (var i = Children.Count - 1; i > 0; --i)
            {
                var j = random.Next(i + 1);
                (Children[i], Children[j]) = (Children[j], Children[i]);
            }
        }
    }
}
