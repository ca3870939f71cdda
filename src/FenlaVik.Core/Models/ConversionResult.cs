/*
 * Outcome of one conversion step; a failure carries ErrorMessage, and OutputPath may be null.
 */
namespace FenlaVik.Core.Models;

public class ConversionResult
{
    public bool Success { get; set; }
    public string? OutputPath { get; set; }
    public string? ErrorMessage { get; set; }
}
