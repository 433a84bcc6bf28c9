/*
 * Three kinds with no explicit values, so Project is 0.
 */
namespace PelneNia.Launcher.Services;

public enum ActivationType
{
    Project,
    Shop,
    Device,
}
