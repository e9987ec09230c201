/*
 * A named list of tag combinations, stored in the TagCombinationLists table.
 */
namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id, string Name, string[] TagCombinations);
