/*
 * Two environments the app can run in: development and production.
 */
namespace Dalrenor.Environments;

public enum DalrenorEnvironment
{
    Development,
    Production,
}
