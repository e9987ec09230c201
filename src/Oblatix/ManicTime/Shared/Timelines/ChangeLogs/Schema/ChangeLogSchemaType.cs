namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>Name is the schema name a timeline of this type carries.</summary>
public record ChangeLogSchemaType(string Name);
