namespace AlreLio.Acme.Protocol;

/// <summary>
/// A created order together with its URL (the Location of the newOrder response), which is needed to
/// re-read the order later.
/// </summary>
public sealed record AcmeOrderHandle(string OrderUrl, AcmeOrderResponse Order);
