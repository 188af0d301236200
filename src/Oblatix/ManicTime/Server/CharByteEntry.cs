namespace Oblatix.ManicTime.Server;

public readonly record struct CharByteEntry<TChar, TByte>(TChar Char, TByte Value);
