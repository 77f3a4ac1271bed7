/*
 * Three ordered levels, valued 0, 1 and 2 by declaration order.
 */
namespace FenteFen
{
    enum AssemblyIndexOrder
    {
        ZeroLevel,
        FirstLevel,
        SecondLevel,
    }
}
