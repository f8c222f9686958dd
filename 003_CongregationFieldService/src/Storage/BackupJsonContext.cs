using System.Text.Json.Serialization;
using Congregation.Core.Entities;

namespace Congregation.FieldService.Storage;

[JsonSerializable(typeof(BackupData))]
[JsonSourceGenerationOptions(
 WriteIndented = true,
 DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class BackupJsonContext : JsonSerializerContext;
