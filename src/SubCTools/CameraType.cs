/*
 * The camera types a service script's prefix maps to, plus unknown.
 */
namespace SubCTools.Enums
{
    public enum CameraType
    {
        RayNxe,
        RayOss,
        Ray3DAR,
        Unknown_Ray_Missing_Camera_Type,
    }
}
