/*
 * Outcome of an export: a status, the steps recorded, a message and room warnings. The private
 * constructor means results come only from Success, which sets SUCCESS and an empty message, or
 * from Failed, which takes the status and message from the caller.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace RevitPlugin {
    public class ExportResult {
        public ExportStatus Status;
        public List<ExportSteps> Steps;
        public string Message;
        public string WarningsRooms;

        private ExportResult() { }

        public static ExportResult Success(string warningsRooms, List<ExportSteps> steps) {
            return new ExportResult {
                Steps = steps,
                Status = ExportStatus.SUCCESS,
                Message = String.Empty,
                WarningsRooms = warningsRooms
            };
        }

        public static ExportResult Failed(ExportStatus status, string message, List<ExportSteps> steps, string warningsRooms) {
            return new ExportResult {
                Steps = steps,
                Status = status,
                Message = message,
                WarningsRooms = warningsRooms
            };
        }
    }    
}
