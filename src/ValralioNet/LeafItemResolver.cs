/*
 * Flattens a container down to media items. Each non-media child's key is fetched as a container
 * and resolved recursively, and the resulting leaves are appended depth-first in the original
 * child order.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValralioNet
{
    /// <summary>
    /// Expands a container's items that are not media (artists, albums) through their key until
    /// media items.
    /// </summary>
    public sealed class LeafItemResolver
    {
        public async Task<ValralioContainer> ResolveAsync(ValralioContainer container)
        {
            var leaves = new ValralioContainer(container.Client, container.Key, container.Children.Count) { IsArtificial = container.IsArtificial };
            foreach (var child in container.Children)
            {
                if (child.IsMediaItem)
                {
                    leaves.Children.Add(child);
                    continue;
                }

                // There is one request per non-media child, awaited one after another, with no
                // cancellation token.
                var children = await child.Client.GetContainerAsync(child.Get("key"), CancellationToken.None).ConfigureAwait(false);
                leaves.Children.AddRange((await ResolveAsync(children).ConfigureAwait(false)).Children);
            }

            return leaves;
        }
    }
}
