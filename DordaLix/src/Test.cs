/*
 * Declares an enum whose members A, B and C equal 1, 2 and 3.
 */
namespace DordaLix
{
    public enum Test
    {
        A =1,
        B =2,
        C=3
    }
}
