/*
 * Two SITType values, MSSQL = 1 and POSTGRE = 2; zero matches no member.
 */
namespace JalneLor.Crypto
{
    public enum SITType
    {
        MSSQL = 1,
        POSTGRE = 2
    }
}
