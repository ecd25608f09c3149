/*
 * Applies one input action; a PointerPositionMismatch on a Move-to-RightUp action revokes control,
 * releases held input and returns false, while every other failure is rethrown.
 */
namespace Ralbenex.Oracle.Transport {
	public static class VerifiedInput {
		public const string PointerConflictMessage = "Control revoked: pointer position changed unexpectedly. Viewing remains active. Review keyboard and mouse access before continuing.";

		public static bool Apply(LiveSession session, IDesktopAdapter desktop, InputAction action, int a, int b) {
			try {
				desktop.Apply(action, a, b);
				return true;
			} catch (DesktopFailureException error) {
				if (error.Code != DesktopFailureCode.PointerPositionMismatch || action < InputAction.Move || action > InputAction.RightUp) throw;
				session.SetControl(false);
				desktop.ReleaseAll();
				return false;
			}
		}
	}
}
