/*
 * Declares the contracts a desktop backend implements: IDesktopAdapter captures, applies input and
 * releases held input, while the optional interfaces add clipboard text, timing text, display
 * selection, PCM playback and quality.
 */
using System;

namespace Ralbenex.Oracle.Transport {
	public interface IClipboardDesktopAdapter {
		string ReadClipboardText();
		void WriteClipboardText(string text);
	}

	public interface IDesktopAdapter : IDisposable {
		byte[] Capture();
		void Apply(InputAction action, int a, int b);
		void ReleaseAll();
	}

	public interface IDesktopTimingAdapter {
		string TimingSummary { get; }
	}

	public interface IDisplayDesktopAdapter {
		SharedDisplay[] SharedDisplays { get; }
		void SelectDisplay(int id);
	}

	public interface IPcmSpeaker : IDisposable {
		bool Available { get; }
		void Write(byte[] pcm);
		void Stop();
	}

	public interface IQualityDesktopAdapter {
		void SetDisplayQuality(DisplayQuality quality);
	}
}
