/*
 * Issues terminal tickets from a draft record and consumes them.
 */
namespace AlreLio.Terminal;

public interface ITerminalTicketStore
{
    (string PlainTicket, TerminalTicketRecord Record) Issue(TerminalTicketRecord draft);
    bool TryConsume(string ticket, out TerminalTicketRecord record);
}
