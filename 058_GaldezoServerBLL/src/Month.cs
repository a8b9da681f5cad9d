/*
 * Twelve months numbered from January at 1, with each later month an offset from January, so
 * December is 1 + 11 = 12 and every value equals its calendar month number.
 */
namespace Galdezo.Server.BLL
{
    public enum Month
    {
        January = 1,
        February = January + 1,
        March = January + 2,
        April = January + 3,
        May = January + 4,
        June = January + 5,
        July = January + 6,
        August = January + 7,
        September = January + 8,
        October = January + 9,
        November = January + 10,
        December = January + 11
    }
}
