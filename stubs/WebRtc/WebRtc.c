/*
 * Stand-in for the native real-time engine WebRtc.dll that WebRTCManaged.cs loads through
 * DllImport. It is not a media engine: a "peer connection" is one TCP link on 127.0.0.1 carrying
 * framed messages (1 byte kind, 4-byte big-endian length, payload): 't' text, 'b' binary,
 * 'v' video (width, height, I420 bytes), 'a' audio (bits, rate, channels, frames, samples).
 * The camera gives blank frames, the microphone silence. Callbacks come from the engine's own
 * threads, never inside the call that caused them, and none fires after DisposeRTCManaged.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef void (*render_cb)(const uint8_t *buf, int w, int h, int r);
typedef void (*event_cb)(void);
typedef void (*success_cb)(const char *type, const char *sdp);
typedef void (*failure_cb)(const char *error);
typedef void (*text_cb)(const char *msg);
typedef void (*binary_cb)(const uint8_t *msg, int size);
typedef void (*candidate_cb)(const char *sdp_mid, int sdp_mline_index, const char *sdp);
typedef void (*stats_cb)(int received_kbps, int sent_kbps, const char *local_candidate_type);
typedef void (*audio_cb)(const uint8_t *data, int bits, int rate, int channels, int frames);

typedef struct rtc {
    pthread_mutex_t mu;      /* guards the state below */
    pthread_mutex_t send_mu; /* one writer on the link at a time */
    pthread_cond_t candidate_cv; /* a candidate came, or the object was disposed */
    int refs, closed;
    render_cb on_render_local, on_render_remote;
    event_cb on_error, on_ice_connected, on_ice_disconnected, on_ice_failed;
    success_cb on_success;
    failure_cb on_failure;
    text_cb on_data_message;
    binary_cb on_data_binary;
    candidate_cb on_ice_candidate;
    stats_cb on_stats;
    audio_cb on_audio;
    int audio, video, width, height, fps, camera_open, local_video, recv_video, recv_audio;
    int listen_fd, port, link_fd, linked, offerer, connecting, stun_fd;
    int remote_ports[16], candidate_count, tried;
    long long bytes_in, bytes_out, stats_in, stats_out;
    double stats_time;
} rtc;

static const char *CAMERA = "Stand-in camera";
static int mic_muted = 0;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void release(rtc *r)
{
    pthread_mutex_lock(&r->mu);
    int refs = --r->refs;
    pthread_mutex_unlock(&r->mu);
    if (refs > 0)
        return;
    if (r->listen_fd >= 0) close(r->listen_fd);
    if (r->link_fd >= 0) close(r->link_fd);
    if (r->stun_fd >= 0) close(r->stun_fd);
    free(r);
}

/* True while the object is not disposed: checked right before every callback. */
static int live(rtc *r)
{
    pthread_mutex_lock(&r->mu);
    int ok = !r->closed;
    pthread_mutex_unlock(&r->mu);
    return ok;
}

static void spawn(rtc *r, void *(*fn)(void *))
{
    pthread_t t;
    pthread_mutex_lock(&r->mu);
    r->refs++;
    pthread_mutex_unlock(&r->mu);
    if (pthread_create(&t, NULL, fn, r) != 0) {
        release(r);
        return;
    }
    pthread_detach(t);
}

static void put32(uint8_t *p, uint32_t v)
{
    p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v;
}

static uint32_t get32(const uint8_t *p)
{
    return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3];
}

static int write_all(int fd, const uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t k = send(fd, p, n, MSG_NOSIGNAL);
        if (k <= 0) return -1;
        p += k; n -= k;
    }
    return 0;
}

static int read_all(int fd, uint8_t *p, size_t n)
{
    while (n > 0) {
        ssize_t k = recv(fd, p, n, 0);
        if (k <= 0) return -1;
        p += k; n -= k;
    }
    return 0;
}

/* Sends one frame: kind, length, then head and body as its payload. */
static void send_frame(rtc *r, char kind, const uint8_t *head, int head_len, const uint8_t *body, int body_len)
{
    uint8_t h[5];
    h[0] = kind;
    put32(h + 1, head_len + body_len);
    pthread_mutex_lock(&r->mu);
    int fd = r->linked ? r->link_fd : -1;
    pthread_mutex_unlock(&r->mu);
    if (fd < 0) return;
    pthread_mutex_lock(&r->send_mu);
    if (write_all(fd, h, 5) == 0 && write_all(fd, head, head_len) == 0 && write_all(fd, body, body_len) == 0)
        __atomic_add_fetch(&r->bytes_out, 5 + head_len + body_len, __ATOMIC_RELAXED);
    pthread_mutex_unlock(&r->send_mu);
}

static void read_link(rtc *r, int fd)
{
    uint8_t h[5];
    uint8_t *buf = NULL;
    size_t cap = 0;
    while (read_all(fd, h, 5) == 0) {
        uint32_t len = get32(h + 1);
        if (len + 1 > cap) {
            cap = len + 1;
            buf = realloc(buf, cap);
        }
        if (read_all(fd, buf, len) != 0) break;
        buf[len] = 0;
        __atomic_add_fetch(&r->bytes_in, 5 + len, __ATOMIC_RELAXED);
        if (!live(r)) break;
        if (h[0] == 't' && r->on_data_message)
            r->on_data_message((const char *)buf);
        else if (h[0] == 'b' && r->on_data_binary)
            r->on_data_binary(buf, len);
        else if (h[0] == 'v' && len >= 8 && r->on_render_remote)
            r->on_render_remote(buf + 8, get32(buf), get32(buf + 4), 0);
        else if (h[0] == 'a' && len >= 16 && r->on_audio)
            r->on_audio(buf + 16, get32(buf), get32(buf + 4), get32(buf + 8), get32(buf + 12));
    }
    free(buf);
    pthread_mutex_lock(&r->mu);
    r->linked = 0;
    pthread_mutex_unlock(&r->mu);
    if (live(r) && r->on_ice_disconnected)
        r->on_ice_disconnected();
}

static void link_up(rtc *r, int fd)
{
    pthread_mutex_lock(&r->mu);
    int taken = r->closed || r->link_fd >= 0;
    if (!taken) {
        r->link_fd = fd;
        r->linked = 1;
        r->stats_time = now_seconds();
    }
    pthread_mutex_unlock(&r->mu);
    if (taken) {
        close(fd);
        return;
    }
    if (live(r) && r->on_ice_connected)
        r->on_ice_connected();
    read_link(r, fd);
}

static void *accept_thread(void *arg)
{
    rtc *r = arg;
    int fd = accept(r->listen_fd, NULL, NULL);
    if (fd >= 0)
        link_up(r, fd);
    release(r);
    return NULL;
}

/* Tries the candidates in the order they came until one connects; fails when none has come
 * within ICE_WAIT seconds of the last failure. */
#define ICE_WAIT 3
static void *connect_thread(void *arg)
{
    rtc *r = arg;
    struct timespec deadline = { 0, 0 };
    pthread_mutex_lock(&r->mu);
    for (;;) {
        while (!r->closed && r->tried == r->candidate_count &&
               pthread_cond_timedwait(&r->candidate_cv, &r->mu, &deadline) == 0)
            ;
        if (r->closed || r->tried == r->candidate_count)
            break;
        struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(r->remote_ports[r->tried++]) };
        pthread_mutex_unlock(&r->mu);
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        int fd = socket(AF_INET, SOCK_STREAM, 0);
        if (fd >= 0 && connect(fd, (struct sockaddr *)&a, sizeof a) == 0) {
            link_up(r, fd);
            release(r);
            return NULL;
        }
        if (fd >= 0) close(fd);
        clock_gettime(CLOCK_MONOTONIC, &deadline);
        deadline.tv_sec += ICE_WAIT;
        pthread_mutex_lock(&r->mu);
    }
    pthread_mutex_unlock(&r->mu);
    if (live(r) && r->on_ice_failed)
        r->on_ice_failed();
    release(r);
    return NULL;
}

/* The stand-in camera and microphone: a blank frame every 1/fps s, a silent frame every 10 ms. */
static void *media_thread(void *arg)
{
    rtc *r = arg;
    uint8_t *frame = NULL;
    size_t frame_size = 0;
    uint8_t silence[960] = { 0 };
    uint8_t audio_head[16];
    put32(audio_head, 16); put32(audio_head + 4, 48000); put32(audio_head + 8, 1); put32(audio_head + 12, 480);
    double next_frame = now_seconds();
    while (live(r)) {
        usleep(10000);
        pthread_mutex_lock(&r->mu);
        int linked = r->linked, audio = r->audio && !mic_muted;
        int camera = r->camera_open && r->video && r->local_video;
        int w = r->width, h = r->height, fps = r->fps > 0 ? r->fps : 15;
        pthread_mutex_unlock(&r->mu);
        if (linked && audio)
            send_frame(r, 'a', audio_head, 16, silence, sizeof silence);
        if (!camera || now_seconds() < next_frame)
            continue;
        next_frame += 1.0 / fps;
        if (next_frame < now_seconds()) next_frame = now_seconds();
        if ((size_t)w * h * 3 / 2 != frame_size) {
            frame_size = (size_t)w * h * 3 / 2;
            frame = realloc(frame, frame_size);
            memset(frame, 0, frame_size);
        }
        if (live(r) && r->on_render_local)
            r->on_render_local(frame, w, h, 0);
        if (linked) {
            uint8_t head[8];
            put32(head, w); put32(head + 4, h);
            send_frame(r, 'v', head, 8, frame, frame_size);
        }
    }
    free(frame);
    release(r);
    return NULL;
}

static const char *direction(int send, int recv)
{
    return send ? (recv ? "sendrecv" : "sendonly") : (recv ? "recvonly" : "inactive");
}

static void describe(rtc *r, const char *type)
{
    char sdp[512], candidate[128];
    pthread_mutex_lock(&r->mu);
    snprintf(sdp, sizeof sdp,
             "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"
             "m=audio 9 TCP 0\r\na=%s\r\nm=video 9 TCP 96\r\na=%s\r\nm=application 9 TCP webrtc-datachannel\r\n",
             direction(r->audio, r->recv_audio), direction(r->video, r->recv_video));
    snprintf(candidate, sizeof candidate, "candidate:1 1 tcp 2122260223 127.0.0.1 %d typ host", r->port);
    pthread_mutex_unlock(&r->mu);
    if (live(r) && r->on_success)
        r->on_success(type, sdp);
    if (live(r) && r->on_ice_candidate)
        r->on_ice_candidate("0", 0, candidate);
}

static void *offer_thread(void *arg)
{
    describe(arg, "offer");
    release(arg);
    return NULL;
}

static void *answer_thread(void *arg)
{
    describe(arg, "answer");
    release(arg);
    return NULL;
}

static void *stats_thread(void *arg)
{
    rtc *r = arg;
    long long in = __atomic_load_n(&r->bytes_in, __ATOMIC_RELAXED);
    long long out = __atomic_load_n(&r->bytes_out, __ATOMIC_RELAXED);
    pthread_mutex_lock(&r->mu);
    double now = now_seconds(), span = now - r->stats_time;
    long long got = in - r->stats_in, sent = out - r->stats_out;
    r->stats_in = in; r->stats_out = out; r->stats_time = now;
    pthread_mutex_unlock(&r->mu);
    if (span <= 0) span = 1;
    if (live(r) && r->on_stats)
        r->on_stats((int)(got * 8 / 1000 / span), (int)(sent * 8 / 1000 / span), "host");
    release(r);
    return NULL;
}

static void *stun_thread(void *arg)
{
    rtc *r = arg;
    uint8_t m[548];
    while (live(r)) {
        struct sockaddr_in from;
        socklen_t flen = sizeof from;
        ssize_t n = recvfrom(r->stun_fd, m, sizeof m, 0, (struct sockaddr *)&from, &flen);
        /* A Binding Request: type 0x0001 and the magic cookie 0x2112A442. */
        if (n < 20 || m[0] != 0x00 || m[1] != 0x01 || get32(m + 4) != 0x2112A442)
            continue;
        uint8_t reply[32];
        memcpy(reply, m, 20);
        reply[0] = 0x01; reply[1] = 0x01; /* Binding Success Response */
        reply[2] = 0; reply[3] = 12;
        reply[20] = 0x00; reply[21] = 0x20; reply[22] = 0; reply[23] = 8; /* XOR-MAPPED-ADDRESS */
        reply[24] = 0; reply[25] = 0x01; /* IPv4 */
        uint16_t port = ntohs(from.sin_port) ^ 0x2112;
        reply[26] = port >> 8; reply[27] = port;
        put32(reply + 28, ntohl(from.sin_addr.s_addr) ^ 0x2112A442);
        sendto(r->stun_fd, reply, sizeof reply, 0, (struct sockaddr *)&from, flen);
    }
    release(r);
    return NULL;
}

rtc *CreateRTCManaged(void)
{
    rtc *r = calloc(1, sizeof *r);
    pthread_mutex_init(&r->mu, NULL);
    pthread_mutex_init(&r->send_mu, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&r->candidate_cv, &attr);
    pthread_condattr_destroy(&attr);
    r->refs = 1;
    r->width = 1280; r->height = 720; r->fps = 15;
    r->local_video = 1; r->recv_video = 1; r->recv_audio = 1;
    r->listen_fd = r->link_fd = r->stun_fd = -1;
    return r;
}

void DisposeRTCManaged(rtc *r)
{
    if (!r) return;
    pthread_mutex_lock(&r->mu);
    r->closed = 1;
    if (r->listen_fd >= 0) shutdown(r->listen_fd, SHUT_RDWR);
    if (r->link_fd >= 0) shutdown(r->link_fd, SHUT_RDWR);
    pthread_cond_broadcast(&r->candidate_cv);
    pthread_mutex_unlock(&r->mu);
    release(r);
}

void WebRTCInitializeSSL(void) {}
void WebRTCCleanupSSL(void) {}
void WebRTCInitialize(void) {}
void WebRTCUninitialize(void) {}

const char *WebRTCGetVideoDevices(void)
{
    return "Stand-in camera#,*#,";
}

int SetMute(int enable)
{
    __atomic_store_n(&mic_muted, enable, __ATOMIC_RELAXED);
    return 0;
}

int InitializePeerConnection(rtc *r)
{
    if (!r) return 0;
    pthread_mutex_lock(&r->mu);
    int started = r->listen_fd >= 0;
    if (!started) {
        struct sockaddr_in a = { .sin_family = AF_INET };
        socklen_t len = sizeof a;
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        r->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
        bind(r->listen_fd, (struct sockaddr *)&a, sizeof a);
        listen(r->listen_fd, 1);
        getsockname(r->listen_fd, (struct sockaddr *)&a, &len);
        r->port = ntohs(a.sin_port);
    }
    pthread_mutex_unlock(&r->mu);
    if (!started) {
        spawn(r, accept_thread);
        spawn(r, media_thread);
    }
    return 1;
}

int CreatePeerConnection(rtc *r)
{
    return InitializePeerConnection(r);
}

void CreateOffer(rtc *r, int receivevideo, int receiveaudio)
{
    if (!r) return;
    pthread_mutex_lock(&r->mu);
    r->offerer = 1;
    r->recv_video = receivevideo;
    r->recv_audio = receiveaudio;
    pthread_mutex_unlock(&r->mu);
    spawn(r, offer_thread);
}

void OnOfferRequest(rtc *r, const char *sdp)
{
    if (!r) return;
    spawn(r, answer_thread);
}

void OnOfferReply(rtc *r, const char *type, const char *sdp) {}

int AddIceCandidate(rtc *r, const char *sdp_mid, int sdp_mlineindex, const char *sdp)
{
    if (!r || !sdp) return 0;
    char ip[64];
    int port = 0;
    if (sscanf(sdp, "candidate:%*s %*s %*s %*s %63s %d", ip, &port) != 2)
        return 0;
    pthread_mutex_lock(&r->mu);
    int go = r->offerer && !r->connecting;
    if (r->offerer && r->candidate_count < 16) {
        r->connecting = 1;
        r->remote_ports[r->candidate_count++] = port;
        pthread_cond_signal(&r->candidate_cv);
    }
    pthread_mutex_unlock(&r->mu);
    if (go)
        spawn(r, connect_thread);
    return 1;
}

void AddServerConfig(rtc *r, const char *uri, const char *username, const char *password) {}
void CreateDataChannel(rtc *r, const char *label) {}

void DataChannelSendText(rtc *r, const char *text)
{
    if (!r || !text) return;
    send_frame(r, 't', NULL, 0, (const uint8_t *)text, strlen(text));
}

void DataChannelSendData(rtc *r, const uint8_t *buf, int size)
{
    if (!r || !buf || size <= 0) return;
    send_frame(r, 'b', NULL, 0, buf, size);
}

void SetAudio(rtc *r, int enable)
{
    if (!r) return;
    pthread_mutex_lock(&r->mu);
    r->audio = enable;
    pthread_mutex_unlock(&r->mu);
}

void SetVideo(rtc *r, int enable)
{
    if (!r) return;
    pthread_mutex_lock(&r->mu);
    r->video = enable;
    pthread_mutex_unlock(&r->mu);
}

void SetVideoCapturer(rtc *r, int width, int height, int fps, int barcode)
{
    if (!r || width <= 0 || height <= 0) return;
    pthread_mutex_lock(&r->mu);
    r->width = width; r->height = height; r->fps = fps;
    pthread_mutex_unlock(&r->mu);
}

int OpenVideoCaptureDevice(rtc *r, const char *name)
{
    if (!r || !name || strcmp(name, CAMERA) != 0) return 0;
    pthread_mutex_lock(&r->mu);
    r->camera_open = 1;
    pthread_mutex_unlock(&r->mu);
    return 1;
}

static void set_local_video(rtc *r, int on)
{
    if (!r) return;
    pthread_mutex_lock(&r->mu);
    r->local_video = on;
    pthread_mutex_unlock(&r->mu);
}

void enableLocalVideo(rtc *r) { set_local_video(r, 1); }
void disableLocalVideo(rtc *r) { set_local_video(r, 0); }

void PushFrame(rtc *r, const uint8_t *buf, int size)
{
    if (!r || !buf) return;
    pthread_mutex_lock(&r->mu);
    int w = r->width, h = r->height, on = r->video && r->local_video;
    pthread_mutex_unlock(&r->mu);
    if (!on || size != w * h * 3 / 2) return;
    uint8_t head[8];
    put32(head, w); put32(head + 4, h);
    send_frame(r, 'v', head, 8, buf, size);
}

void GetStats(rtc *r)
{
    if (!r) return;
    spawn(r, stats_thread);
}

int RunStunServer(rtc *r, const char *bind_ip)
{
    if (!r || !bind_ip) return 0;
    char ip[64];
    int port;
    if (sscanf(bind_ip, "%63[^:]:%d", ip, &port) != 2) return 0;
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port) };
    struct timeval tv = { 0, 200000 };
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (fd < 0 || inet_pton(AF_INET, ip, &a.sin_addr) != 1 || bind(fd, (struct sockaddr *)&a, sizeof a) != 0) {
        if (fd >= 0) close(fd);
        return 0;
    }
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    pthread_mutex_lock(&r->mu);
    int taken = r->stun_fd >= 0;
    if (!taken) r->stun_fd = fd;
    pthread_mutex_unlock(&r->mu);
    if (taken) {
        close(fd);
        return 0;
    }
    spawn(r, stun_thread);
    return 1;
}

/* The same answers as the STUN server; relaying is not stood in. */
int RunTurnServer(rtc *r, const char *bind_ip, const char *ip, const char *realm, const char *auth_file)
{
    if (!r || !auth_file) return 0;
    FILE *f = fopen(auth_file, "r");
    if (!f) return 0;
    fclose(f);
    return RunStunServer(r, bind_ip);
}

void setWebRtcCallBack(rtc *r, render_cb on_render_local, render_cb on_render_remote, event_cb on_error,
                       event_cb on_ice_connected, event_cb on_ice_disconnected, event_cb on_ice_failed,
                       success_cb on_success, failure_cb on_failure, text_cb on_data_message,
                       binary_cb on_data_binary, candidate_cb on_ice_candidate, stats_cb on_stats,
                       audio_cb on_audio)
{
    if (!r) return;
    r->on_render_local = on_render_local;
    r->on_render_remote = on_render_remote;
    r->on_error = on_error;
    r->on_ice_connected = on_ice_connected;
    r->on_ice_disconnected = on_ice_disconnected;
    r->on_ice_failed = on_ice_failed;
    r->on_success = on_success;
    r->on_failure = on_failure;
    r->on_data_message = on_data_message;
    r->on_data_binary = on_data_binary;
    r->on_ice_candidate = on_ice_candidate;
    r->on_stats = on_stats;
    r->on_audio = on_audio;
}
