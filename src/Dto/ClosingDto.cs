/*
 * Holds a year and period pair as two plain integer properties.
 */
namespace GlApiIntegration.Dto
{
    public class ClosingDto
    {
        public int PYear { get; set; }
        public int period { get; set; }
    }
}
