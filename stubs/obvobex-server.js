// STAND-IN for the Obvobex background server, which cannot be had here. It does only what the
// SyvaTix tray expects of a server: it listens on the tray's port, writes the state file the tray
// reads, and acts on the tray's command file. It watches no IDE, CLI or cloud quota, so it writes
// no keys for them. Node.js only, no npm packages.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const net = require('net');
const childProcess = require('child_process');

const SERVER_VERSION = '0.45.07-stub';

// Same identity and port rule as the tray's constructor and GetDaemonPort.
const user = os.userInfo().username;
const app = process.env.OBVOBEX_APP || '';
const identity = user + (app ? '_' + app : '');
let hash = 0;
for (let i = 0; i < identity.length; i++) hash += identity.charCodeAt(i);
const port = 6768 + (hash % 1000);

const statePath = path.join(os.tmpdir(), 'syvatix_state_' + identity + '.json');
const serverCmdPath = path.join(os.tmpdir(), 'obvobex_server_cmd_' + identity + '.json');
const trayCmdPath = path.join(os.tmpdir(), 'syvatix_cmd_' + identity + '.json');
// The tray's config lies in the program's folder, and so does this script.
const configPath = path.join(__dirname, app ? 'syvatix_config_' + app + '.json' : 'syvatix_config.json');
const heartbeatS = Number(process.env.OBVOBEX_HEARTBEAT_INTERVAL) || 30;

// The tray's GetBasePath rule.
const geminiPath = path.join(os.homedir(), '.gemini', 'antigravity');
const logDir = fs.existsSync(geminiPath) ? geminiPath : path.join(os.homedir(), '.antigravity');

function log(msg) {
    try {
        fs.mkdirSync(logDir, { recursive: true });
        fs.appendFileSync(path.join(logDir, 'obvobex_server.log'), '[' + new Date().toISOString() + '] [Server] ' + msg + '\n');
    } catch (e) { }
}

// Written whole to a temp file and renamed, since the tray reads while the server runs.
function writeJson(file, obj) {
    fs.writeFileSync(file + '.tmp', JSON.stringify(obj));
    fs.renameSync(file + '.tmp', file);
}

function cpuTimes() {
    let busy = 0, total = 0;
    for (const cpu of os.cpus()) {
        for (const kind in cpu.times) total += cpu.times[kind];
        busy += cpu.times.user + cpu.times.nice + cpu.times.sys + cpu.times.irq;
    }
    return { busy, total };
}

// The first reading is the average since boot; each later one covers the time since the last.
let lastCpu = { busy: 0, total: 0 };
function cpuPercent() {
    const now = cpuTimes();
    const total = now.total - lastCpu.total;
    const pct = total > 0 ? Math.round((now.busy - lastCpu.busy) * 100 / total) : 0;
    lastCpu = now;
    return pct;
}

let workspaces = [];
function discoverWorkspaces() {
    workspaces = [];
    try {
        const root = JSON.parse(fs.readFileSync(configPath, 'utf8')).obvobexVisionRootFolder || '';
        if (root) {
            workspaces = fs.readdirSync(root, { withFileTypes: true })
                .filter(entry => entry.isDirectory())
                .map(entry => ({ name: entry.name, status: 'Idle' }));
        }
    } catch (e) { }
}

function writeState() {
    writeJson(statePath, {
        status: 'Idle',
        user: user,
        serverVersion: SERVER_VERSION,
        managerStatus: 'Running',
        cpu: cpuPercent(),
        mem: Math.round((1 - os.freemem() / os.totalmem()) * 100),
        workspaces: workspaces
    });
}

const listener = net.createServer(socket => socket.destroy());

function stop(after) {
    clearInterval(heartbeatTimer);
    clearInterval(commandTimer);
    listener.close(after);
}

function handleCommand(cmd) {
    log('Command: ' + JSON.stringify(cmd));
    if (cmd.command === 'rediscover') {
        discoverWorkspaces();
    } else if (cmd.command === 'set-interval') {
        log('Tray polling interval is now ' + cmd.value + ' ms');
    } else if (cmd.command === 'restart-server') {
        stop(() => {
            childProcess.spawn(process.execPath, [__filename], { detached: true, stdio: 'ignore', env: process.env }).unref();
            log('Exit for restart');
            process.exit(0);
        });
        return;
    } else if (cmd.command === 'shutdown-server') {
        try { fs.unlinkSync(statePath); } catch (e) { }
        stop(() => {
            log('Exit on shutdown');
            process.exit(0);
        });
        return;
    } else if (cmd.command === 'check-update') {
        // There is no update source, so the answer is always that none is available.
        writeJson(trayCmdPath, { command: 'balloon', title: 'Obvobex', message: 'No update available for Obvobex Server v' + SERVER_VERSION + '.' });
    }
    writeState();
}

function pollCommands() {
    let text;
    try {
        text = fs.readFileSync(serverCmdPath, 'utf8');
        fs.unlinkSync(serverCmdPath);
    } catch (e) {
        return;
    }
    try {
        handleCommand(JSON.parse(text));
    } catch (e) {
        log('Bad command: ' + text);
    }
}

log('Start v' + SERVER_VERSION + ' as ' + identity + ' on port ' + port + ' (verbosity=' + process.env.OBVOBEX_VERBOSITY +
    ', heartbeat=' + process.env.OBVOBEX_HEARTBEAT_INTERVAL + ', cooldown=' + process.env.OBVOBEX_COOLDOWN_S + ')');
listener.listen(port, '127.0.0.1');
discoverWorkspaces();
writeState();
const heartbeatTimer = setInterval(writeState, heartbeatS * 1000);
const commandTimer = setInterval(pollCommands, 1000);
