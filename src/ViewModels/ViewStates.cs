namespace Silverlight_renroto.ViewModels
{
    /// <summary>The visual states of PlaceHolderPage (group InitialStates).</summary>
    public enum PlaceHolderStates { LoadingState, MessageState, NoMessageState }

    public enum UserAuthenticatedStates { LoadingState, NotAuthenticatedState, AuthenticatedState, AuthenticatedButExpiredState }
}
