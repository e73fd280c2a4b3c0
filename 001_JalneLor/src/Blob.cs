/*
 * Keyed binary value row; Key is indexed and up to 64 characters, and both Key and Value may be
 * null.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace JalneLor
{
    [Index(nameof(Key))]
    internal class Blob
    {
        public int Id { get; set; }

        [MaxLength(64)]
        public string? Key { get; set; }
        public byte[]? Value { get; set; }
    }
}
