/*
 * Declares enums for a placed member's type and its support mode.
 */
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Models;

public enum PlacedMemberType { Beam, Column, Slab, Foundation }
public enum SupportMode { Columned, WallBearing, Mixed, Unknown }
