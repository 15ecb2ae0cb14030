namespace BrasaVan.Sustainability.Services
{
    /// <summary>Whether a wall type counts as an accessory: its function is exterior, its type carries no
    /// heat transfer coefficient of its own, and its level has an exterior type that does.</summary>
    public static class WallAccessoryRule
    {
        /// <summary>
        /// All three must hold. For example, an exterior type without a coefficient on a level with
        /// no exterior type that has one is not an accessory.
        /// </summary>
        public static bool IsAccessory(bool functionIsExterior, bool typeHasHeatTransferCoefficient,
            bool levelHasExteriorTypeWithCoefficient)
            => functionIsExterior && !typeHasHeatTransferCoefficient && levelHasExteriorTypeWithCoefficient;
    }
}
