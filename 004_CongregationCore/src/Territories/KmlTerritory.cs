/*
 * Pairs a territory number with its points kept as text.
 */
namespace Congregation.Core.Territories;

public sealed record KmlTerritory(string Number, string PointsText);
