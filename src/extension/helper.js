// The extension's own logic is not part of these sources: this placeholder only loads.
