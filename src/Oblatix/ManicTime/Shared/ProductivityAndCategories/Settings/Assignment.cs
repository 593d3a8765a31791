using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A category assignment made by its actor.
/// </summary>
public record Assignment(int Id, ServerUser Actor);
