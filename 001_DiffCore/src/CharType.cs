/*
 * Labels a character as whitespace, a letter or anything else, stored in one byte.
 */
namespace DiffCore;

public enum CharType : byte
{
    Other,
    Whitespace,
    Letter
}
