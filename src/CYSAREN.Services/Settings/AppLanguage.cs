/*
 * Languages the app can be set to: Spanish, English, German.
 */
namespace CYSAREN.Services.Settings;

public enum AppLanguage
{
    Spanish,
    English,
    German
}
