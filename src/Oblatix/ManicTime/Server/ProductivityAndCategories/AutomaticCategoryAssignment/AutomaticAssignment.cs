namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// A rule of one user: activities matching <paramref name="Pattern"/> get <paramref name="Category"/>.
/// </summary>
public record AutomaticAssignment(int UserId, string Pattern, string Category);
