/*
 * A colored list of group ids; GroupIds starts empty, not null.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class GroupListResource
{
    public string? Color { get; set; }
    public IEnumerable<string> GroupIds { get; set; } = [];
}
