namespace Oblatix.ManicTime.Server.ProductivityAndCategories;

/// <summary>
/// The productivity a category counts as; a null <paramref name="UserId"/> applies to every user.
/// </summary>
public record ProductivityAssignment(int? UserId, string Category, string Productivity);
