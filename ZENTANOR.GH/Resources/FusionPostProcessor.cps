/**
  Fusion 360 post-processor for ZENTANOR, the file that the Import: Fusion NC component hands out.
  It writes the toolpath as the NC XML that the component reads (postVersion 2.0): per section a
  <group> with the operation's comment, rapid5d and linear5d moves ("to" and tool axis "normal"),
  arcs ("to", "center", "dir"), dwells; drilling cycles are expanded into moves.
  Only flat arcs in the XY plane are written, as the importer reads each arc about Z at its start's
  height; every other arc and every helix comes in from the CAM host as linear moves.
  Feeds are written as given (mm/min with metric setups).
*/

description = "ZENTANOR NC XML";
vendor = "ZENTANOR";
extension = "xml";
setCodePage("utf-8");

capabilities = CAPABILITY_MILLING;
tolerance = spatial(0.002, MM);
minimumChordLength = spatial(0.25, MM);
minimumCircularRadius = spatial(0.01, MM);
maximumCircularRadius = spatial(1000, MM);
minimumCircularSweep = toRad(0.01);
maximumCircularSweep = toRad(180);
allowHelicalMoves = false;
allowedCircularPlanes = 1 << PLANE_XY; // XY-plane arcs only

var toolAxis = "0 0 1";

function xyz(x, y, z) {
  return x.toFixed(4) + " " + y.toFixed(4) + " " + z.toFixed(4);
}

function writeComment(text) {
  writeln("<!-- " + String(text).replace(/--/g, "- -") + " -->");
}

function onOpen() {
  writeln("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
  writeln("<program postVersion=\"2.0\">");
  if (programName) {
    writeComment(programName);
  }
}

function onSection() {
  writeln("<group>");
  if (hasParameter("operation-comment")) {
    writeComment(getParameter("operation-comment"));
  }
  var forward = currentSection.workPlane.forward;
  toolAxis = xyz(forward.x, forward.y, forward.z);
}

function onDwell(seconds) {
  writeln("<dwell seconds=\"" + seconds.toFixed(3) + "\"/>");
}

function onCyclePoint(x, y, z) {
  expandCyclePoint(x, y, z);
}

function onRapid(x, y, z) {
  writeln("<rapid5d to=\"" + xyz(x, y, z) + "\" normal=\"" + toolAxis + "\"/>");
}

function onLinear(x, y, z, feed) {
  writeln("<linear5d to=\"" + xyz(x, y, z) + "\" normal=\"" + toolAxis + "\" feed=\"" + feed.toFixed(2) + "\"/>");
}

function onRapid5D(x, y, z, a, b, c) {
  toolAxis = xyz(a, b, c);
  onRapid(x, y, z);
}

function onLinear5D(x, y, z, a, b, c, feed) {
  toolAxis = xyz(a, b, c);
  onLinear(x, y, z, feed);
}

function onCircular(clockwise, cx, cy, cz, x, y, z, feed) {
  writeln("<arc to=\"" + xyz(x, y, z) + "\" center=\"" + xyz(cx, cy, cz) + "\" dir=\"" + (clockwise ? "cw" : "ccw") +
    "\" normal=\"" + toolAxis + "\" feed=\"" + feed.toFixed(2) + "\"/>");
}

function onSectionEnd() {
  writeln("</group>");
}

function onClose() {
  writeln("</program>");
}
