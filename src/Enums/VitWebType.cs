/*
 * Selects the target passed as type to IVitWebApiService.Get.
 */
namespace BraviNor.Base.Enums
{
    public enum VitWebType
    {
        VisualRetail,
        VisualAdvertising,
        VisualPublic
    }
}
