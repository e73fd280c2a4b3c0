namespace brabetra.Data
{
    enum Pohlavi : byte
    {
        Muz = 1,
        Zena = 0,
        Female = Zena,
        Jine = 2
    }

}
