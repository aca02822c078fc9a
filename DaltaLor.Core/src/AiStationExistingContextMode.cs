/*
 * Two-way choice for AI Station context: start new or include the existing context.
 */
using System.Security.Cryptography;
namespace DaltaLor.Core;
public enum AiStationExistingContextMode
{
    StartNew,
    IncludeExisting,
}
