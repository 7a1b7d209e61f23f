/*
 * Apartment choices with Default first, so an unset field reads Default.
 */
namespace Continua.Modules.Builds.Actions {
    public enum ApartmentType {
        Default,
        Sta,
        Mta
    }
}
