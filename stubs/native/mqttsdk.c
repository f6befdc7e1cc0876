/*
 * Stand-in for the cloud MQTT SDK wrapper DLLs that the Request Server imports: AWSIoTSDK.dll
 * (AWS IoT SDK, built as libAWSIoTSDK.so) and AliMqttLib.dll (Alibaba IoT SDK, built with -DALI
 * as libAliMqttLib.so). Written over libmosquitto, it does NO TLS: certInfo is ignored and the
 * client speaks plain MQTT to endpoint:mqtt_port taken from the connectInfo JSON (normally the
 * local broker). Only the functions the managed code calls are exported; the return codes are
 * AwsResponseCode / AliStateCode values. QoS 1 everywhere; subscribe, unsubscribe and publish
 * wait for their ack (10 s). Subscribed topics are remembered and subscribed again after a
 * reconnect.
 * AWS build: the network runs on libmosquitto's thread, which reconnects by itself and calls the
 * managed callbacks. Ali build: network work happens only inside the library calls (one caller
 * at a time); YieldAli reconnects when the link is down and calls the managed callbacks, never
 * while holding a lock.
 */
#include <mosquitto.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#ifdef ALI
#define OK 0
#define CONN_OK 0
#define E_INPUT -257   /* STATE_USER_INPUT_NULL_POINTER */
#define E_TCP -520     /* STATE_SYS_DEPEND_NWK_CLOSE */
#define E_TIMEOUT -521 /* STATE_SYS_DEPEND_NWK_TIMEOUT (connect and requests) */
#define E_CONNTIME E_TIMEOUT
#define E_CONNACK -791 /* STATE_MQTT_CONNACK_UNKNOWN_ERROR */
#define E_NET -798     /* STATE_MQTT_IN_OFFLINE_STATUS */
#define E_SUBFAIL -808 /* STATE_MQTT_SUB_INFO */
#define PUMP() mosquitto_loop(m, 10, 1)
#else
#define OK 0             /* AWSRC_SUCCESS */
#define CONN_OK 100      /* AWSRC_MQTT_CONNACK_CONNECTION_ACCEPTED */
#define E_INPUT -2       /* AWSRC_NULL_VALUE_ERROR */
#define E_TCP -300       /* AWSRC_NETWORK_TCP_CONNECT_ERROR */
#define E_TIMEOUT -703   /* AWSRC_MQTT_REQUEST_TIMEOUT_ERROR */
#define E_CONNTIME -702  /* AWSRC_MQTT_CONNECT_TIMEOUT_ERROR */
#define E_CONNACK -701   /* AWSRC_MQTT_CONNECTION_ERROR */
#define E_NET -500       /* AWSRC_NETWORK_DISCONNECTED_ERROR */
#define E_SUBFAIL -721   /* AWSRC_MQTT_SUBSCRIBE_FAILED */
#define PUMP() usleep(10000)
#endif

static struct mosquitto *m;
static char host[256];
static int port;
static void (*dcb)(void), (*rcb)(int), (*rscb)(int), (*scb)(const char *, const char *);
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER; /* topics and message queue */
static char *topics[32];
static int nt;
static volatile int connack, online, lost, want;
static volatile unsigned char acked[65536]; /* by mid: 1 acked, 2 refused */
static __thread int inloop; /* set on libmosquitto's thread (AWS), which must not wait for acks */

/* Copies the value of "key": (quoted or not) from the JSON text. */
static int field(const char *js, const char *key, char *out, int n)
{
	const char *p = strstr(js, key);
	if (!p || !(p = strchr(p + strlen(key), ':')))
		return 0;
	p += 1 + strspn(p + 1, " \t\"");
	int len = strcspn(p, "\",} \t\r\n");
	snprintf(out, n, "%.*s", len, p);
	return len > 0;
}

/* Waits for the ack of mid: 1 acked, 2 refused, 0 timed out. */
static int wait_ack(int mid)
{
	for (int i = 0; i < 1000 && !acked[mid] && !inloop; i++)
		PUMP();
	int a = inloop ? 1 : acked[mid];
	acked[mid] = 0;
	return a;
}

static int ack_code(int a)
{
	return a == 1 ? OK : a ? E_SUBFAIL : E_TIMEOUT;
}

/* Sends one SUBSCRIBE for every remembered topic: its mid, 0 if there are none, -1 on error. */
static int resub_send(void)
{
	int mid = 0;
	pthread_mutex_lock(&mu);
	if (nt && mosquitto_subscribe_multiple(m, &mid, nt, topics, 1, 0, NULL))
		mid = -1;
	pthread_mutex_unlock(&mu);
	return mid;
}

struct msg { struct msg *next; char *payload; char topic[]; };
#ifdef ALI
static struct msg *qhead, **qtail = &qhead; /* received, not yet delivered */
static int nmsg;
#else
static volatile int resub_mid;
#endif

static void on_connect(struct mosquitto *mo, void *u, int rc)
{
	connack = rc;
	online = !rc;
#ifndef ALI
	inloop = 1;
	if (!rc && lost) {
		lost = 0;
		if (rcb)
			rcb(OK);
		int mid = resub_send();
		resub_mid = mid;
		if (mid <= 0 && rscb)
			rscb(mid ? E_NET : OK);
	}
#endif
}

static void on_disconnect(struct mosquitto *mo, void *u, int rc)
{
	int was = online;
	online = 0;
	if (rc && was) {
		lost = 1;
#ifndef ALI
		inloop = 1;
		if (dcb)
			dcb();
#endif
	}
}

static void on_subscribe(struct mosquitto *mo, void *u, int mid, int n, const int *q)
{
	int a = 1;
	for (int i = 0; i < n; i++)
		if (q[i] == 128)
			a = 2;
#ifndef ALI
	if (mid == resub_mid) {
		resub_mid = 0;
		inloop = 1;
		if (rscb)
			rscb(ack_code(a));
		return;
	}
#endif
	acked[mid] = a;
}

static void on_ack(struct mosquitto *mo, void *u, int mid)
{
	acked[mid] = 1;
}

static void on_message(struct mosquitto *mo, void *u, const struct mosquitto_message *msg)
{
	size_t tl = strlen(msg->topic) + 1;
	struct msg *e = calloc(1, sizeof *e + tl + msg->payloadlen + 1);
	if (!e)
		return;
	memcpy(e->topic, msg->topic, tl);
	e->payload = e->topic + tl;
	if (msg->payloadlen)
		memcpy(e->payload, msg->payload, msg->payloadlen);
#ifdef ALI
	pthread_mutex_lock(&mu);
	*qtail = e;
	qtail = &e->next;
	nmsg++;
	pthread_mutex_unlock(&mu);
#else
	inloop = 1;
	if (scb)
		scb(e->topic, e->payload);
	free(e);
#endif
}

static int Disconnect_(void)
{
	if (!m)
		return E_INPUT;
	want = 0;
	mosquitto_disconnect(m);
#ifndef ALI
	mosquitto_loop_stop(m, false);
#endif
	online = 0;
	return OK;
}

static int Terminate_(void)
{
	if (!m)
		return OK;
	Disconnect_();
	mosquitto_destroy(m);
	m = NULL;
	mosquitto_lib_cleanup();
	while (nt)
		free(topics[--nt]);
	return OK;
}

static int Initialize_(const char *ci, const char *id, void (*dc)(void), void (*rc)(int), void (*rs)(int),
		       void (*sc)(const char *, const char *))
{
	char p[16];
	Terminate_();
	if (!ci || !id || !field(ci, "\"endpoint\"", host, sizeof host) || !field(ci, "\"mqtt_port\"", p, sizeof p))
		return E_INPUT;
	port = atoi(p);
	dcb = dc, rcb = rc, rscb = rs, scb = sc;
	mosquitto_lib_init();
	if (!(m = mosquitto_new(id, true, NULL))) {
		mosquitto_lib_cleanup();
		return E_INPUT;
	}
	mosquitto_connect_callback_set(m, on_connect);
	mosquitto_disconnect_callback_set(m, on_disconnect);
	mosquitto_subscribe_callback_set(m, on_subscribe);
	mosquitto_unsubscribe_callback_set(m, on_ack);
	mosquitto_publish_callback_set(m, on_ack);
	mosquitto_message_callback_set(m, on_message);
	mosquitto_reconnect_delay_set(m, 1, 5, false);
	return OK;
}

/* Waits for the CONNACK once the connect call returned rc. */
static int connected(int rc)
{
	for (int i = 0; i < 1000 && !rc && connack < 0; i++)
		PUMP();
	return rc ? E_TCP : connack < 0 ? E_CONNTIME : connack ? E_CONNACK : OK;
}

static int Connect_(void)
{
	if (!m)
		return E_INPUT;
	connack = -1;
	lost = 0;
	int rc = mosquitto_connect(m, host, port, 60);
#ifndef ALI
	if (!rc)
		mosquitto_loop_start(m);
#endif
	if ((rc = connected(rc))) {
		Disconnect_();
		return rc;
	}
	want = 1;
	return CONN_OK;
}

static int Publish_(const char *t, const char *p)
{
	int mid;
	if (!m || !t || !p)
		return E_INPUT;
	if (mosquitto_publish(m, &mid, t, strlen(p), p, 1, false))
		return E_NET;
	return wait_ack(mid) ? OK : E_TIMEOUT;
}

static int Subscribe_(const char *t)
{
	int mid, i, a;
	if (!m || !t)
		return E_INPUT;
	if (mosquitto_subscribe(m, &mid, t, 1))
		return E_NET;
	if ((a = wait_ack(mid)) != 1)
		return ack_code(a);
	pthread_mutex_lock(&mu);
	for (i = 0; i < nt && strcmp(topics[i], t); i++)
		;
	if (i == nt && nt < 32)
		topics[nt++] = strdup(t);
	pthread_mutex_unlock(&mu);
	return OK;
}

static int Unsubscribe_(const char *t)
{
	int mid;
	if (!m || !t)
		return E_INPUT;
	pthread_mutex_lock(&mu);
	for (int i = 0; i < nt; i++)
		if (!strcmp(topics[i], t)) {
			free(topics[i]);
			topics[i] = topics[--nt];
			break;
		}
	pthread_mutex_unlock(&mu);
	if (mosquitto_unsubscribe(m, &mid, t))
		return E_NET;
	return wait_ack(mid) ? OK : E_TIMEOUT;
}

#ifdef ALI
static pthread_mutex_t big = PTHREAD_MUTEX_INITIALIZER; /* one caller at a time drives the network */
#define EXPORT(name, params, args) \
	int name##Ali params { pthread_mutex_lock(&big); int ret = name##_ args; pthread_mutex_unlock(&big); return ret; }

/* Processes traffic for up to ms (returning once idle), reconnecting first if the link is down;
 * then reports lost links, reconnects and received messages to the managed callbacks. */
int YieldAli(int ms)
{
	int ret = OK;
	for (int t = 0; t < ms; t += 100) {
		pthread_mutex_lock(&big);
		int was = online, n = nmsg;
		if (m && want && online)
			mosquitto_loop(m, 100, 1);
		else if (m && want) {
			connack = -1;
			ret = connected(mosquitto_reconnect(m));
		}
		int busy = nmsg != n;
		pthread_mutex_unlock(&big);
		if (lost) {
			lost = 0;
			if (dcb)
				dcb();
		}
		for (struct msg *e;;) {
			pthread_mutex_lock(&mu);
			if ((e = qhead) && !(qhead = e->next))
				qtail = &qhead;
			pthread_mutex_unlock(&mu);
			if (!e)
				break;
			if (scb)
				scb(e->topic, e->payload);
			free(e);
		}
		if (!was && online) {
			if (rcb)
				rcb(OK);
			pthread_mutex_lock(&big);
			int mid = resub_send();
			int r = mid < 0 ? E_NET : mid ? ack_code(wait_ack(mid)) : OK;
			pthread_mutex_unlock(&big);
			if (rscb)
				rscb(r);
		}
		if (!busy)
			break;
	}
	return ret;
}
#else
#define EXPORT(name, params, args) \
	int name params { return name##_ args; }
#endif

EXPORT(Initialize, (const char *ci, const char *cert, const char *id, void (*dc)(void), void (*rc)(int), void (*rs)(int),
		    void (*sc)(const char *, const char *)), (ci, id, dc, rc, rs, sc))
EXPORT(Connect, (const char *cert), ())
EXPORT(Disconnect, (void), ())
EXPORT(Publish, (const char *t, const char *p), (t, p))
EXPORT(Subscribe, (const char *t), (t))
EXPORT(Unsubscribe, (const char *t), (t))
EXPORT(Terminate, (void), ())
