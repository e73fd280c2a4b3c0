namespace brabetra.Data
{
    enum Pohlavi : byte
    {
        Muz = 1,
        Zena = 0,
        Jine = 2
    }

}
