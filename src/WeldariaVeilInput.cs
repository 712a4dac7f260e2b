using System;
using UnityEngine.InputSystem;

namespace ZenreVex {
	public sealed class WeldariaVeilInput : IDisposable {
		readonly Action pressed;
		InputAction action;

		public WeldariaVeilInput(Action onPressed) => pressed = onPressed;

		public void Configure(Key key) {
			// The old binding is dropped before a new one is made, so only one action is ever
			// live; Key.None leaves the veil unbound.
			action?.Dispose();
			action = null;
			if (key == Key.None) return;
			// The control path is built from the lowercased enum name; a top-row digit key's control
			// is named by its digit alone.
			action = new("Weldaria veil", InputActionType.Button, "<Keyboard>/" + key.ToString().Replace("Digit", "").ToLowerInvariant());
			action.performed += OnPerformed;
			action.Enable();
		}

		void OnPerformed(InputAction.CallbackContext context) => pressed();
		public void Dispose() {
			action?.Dispose();
			action = null;
		}
	}
}
