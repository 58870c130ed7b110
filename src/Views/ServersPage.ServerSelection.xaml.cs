/*
 * Converts a server model into an item typed as object by returning the same instance unchanged.
 */
using DalroTo.Models;
using DalroTo.Services;

namespace DalroTo.Views;

public partial class ServersPage : ContentPage
{
    private sealed class ServerSelection
    {
        internal sealed class Projections
        {
            private static object ToItem(ServerModel server)
            {
                // No copy or conversion happens, so a null server yields null.
                return server;
            }
        }
    }
}
