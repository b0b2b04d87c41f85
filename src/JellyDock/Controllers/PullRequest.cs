/*
 * Positional record holding a single Image string, compared by value like any record.
 */
namespace JellyDock.Controllers
{
    public record PullRequest(string Image);
}
