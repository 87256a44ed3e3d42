/*
 * Has no members, so deserialization keeps nothing; Program checks only null.
 */
namespace GlApiIntegration.Dto
{
    public class ResponseLedgerJournalLineDto
    {

    }
}
