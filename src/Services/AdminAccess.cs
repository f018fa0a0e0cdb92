/*
 * Holds the admin site's origin and admin page address as constants.
 */
namespace ElnoVia.Services;

public static class AdminAccess
{
    public const string Origin = "https://admin.service.example";
    public const string PageUrl = "https://admin.service.example/admin/";
}
