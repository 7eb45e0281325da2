/*
 * Record hierarchy for callback payloads. The base record carries a processor label and message
 * text. Subtypes add a progress value, an error code and stack trace, or a typed result, and all
 * of them compare by value.
 */
using System;

namespace DalvoVik.Generator.Infrastructure.Models.Events
{
    public record CallBackEvent
    {
        private string message;

        public string Processor { get; set; }

        public CallBackEvent() => Processor = "";
        public string Message { get => message; set => message = value; }
    }

    public record ProgressCallBackEvent : CallBackEvent
    {
        public int? Progress { get; set; }

        /// <summary>
        /// Progress is nullable but starts at 0, so it is null only when a caller sets it that way.
        /// </summary>
        public ProgressCallBackEvent() => Progress = 0;
    }

    public record ErrorCallBackEvent : CallBackEvent
    {
        public string Code { get; set; }
        public string StackTrace { get; set; }
    }

    public record ResultCallBackEvent<T> : CallBackEvent
    {
        public T Result { get; set; }
    }
}
