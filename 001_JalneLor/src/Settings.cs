/*
 * Keyed string value row; Key is indexed and limited to 64 characters, and Value may be null.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace JalneLor
{
    [Index(nameof(Key))]
    internal class Settings
    {
        public int Id { get; set; }

        [MaxLength(64)]
        public string? Key { get; set; }
        public string? Value { get; set; }
    }
}
