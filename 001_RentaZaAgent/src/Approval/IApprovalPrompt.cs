/*
 * Asynchronously requests a yes-or-no answer naming the requester, with a timeout.
 */
namespace RentaZa.Agent.Approval;

public interface IApprovalPrompt
{
    Task<bool> RequestAsync(string fromName, int timeoutSeconds);
}
