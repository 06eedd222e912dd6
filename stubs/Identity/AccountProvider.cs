namespace Neudesic.Identity.Synchronization {
    public abstract class AccountProvider {
    }
}
